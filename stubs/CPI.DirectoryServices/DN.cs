// Stand-in for the CPI.DirectoryServices library, which no registry serves. Only the members the
// agent calls: a distinguished name parsed into its RDNs, and RDN equality for List.Contains.
using System;
using System.Collections.Generic;
using System.Text;

namespace CPI.DirectoryServices
{
    /// <summary>
    /// A distinguished name such as <c>CN=Name, O="Org, Inc.", C=US</c>: comma-separated TYPE=value
    /// pairs, in the order given; a value in double quotes may hold commas, and a backslash escapes
    /// the next character.
    /// </summary>
    public class DN
    {
        public DN(string dn)
        {
            var rdns = new List<RDN>();
            var part = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < dn.Length; i++)
            {
                char c = dn[i];
                if (c == '\\' && i + 1 < dn.Length)
                {
                    part.Append(c).Append(dn[++i]);
                }
                else if (c == ',' && !quoted)
                {
                    rdns.Add(RDN.Parse(part.ToString()));
                    part.Clear();
                }
                else
                {
                    quoted ^= c == '"';
                    part.Append(c);
                }
            }
            if (part.ToString().Trim().Length > 0)
            {
                rdns.Add(RDN.Parse(part.ToString()));
            }
            RDNs = rdns.AsReadOnly();
        }

        public IList<RDN> RDNs { get; private set; }
    }

    /// <summary>
    /// One TYPE=value pair. Two RDNs are equal when their types match, case ignored, and their
    /// values match once quotes and escapes are removed.
    /// </summary>
    public class RDN
    {
        private readonly string m_type;
        private readonly string m_value;

        private RDN(string type, string value)
        {
            m_type = type;
            m_value = value;
        }

        internal static RDN Parse(string rdn)
        {
            int equals = rdn.IndexOf('=');
            if (equals < 0)
            {
                throw new ArgumentException("Invalid RDN " + rdn);
            }
            string raw = rdn.Substring(equals + 1).Trim();
            var value = new StringBuilder();
            for (int i = 0; i < raw.Length; i++)
            {
                if (raw[i] == '\\' && i + 1 < raw.Length)
                {
                    value.Append(raw[++i]);
                }
                else if (raw[i] != '"')
                {
                    value.Append(raw[i]);
                }
            }
            return new RDN(rdn.Substring(0, equals).Trim().ToUpperInvariant(), value.ToString());
        }

        public override bool Equals(object obj)
        {
            var other = obj as RDN;
            return other != null && m_type == other.m_type && m_value == other.m_value;
        }

        public override int GetHashCode()
        {
            return m_type.GetHashCode() ^ m_value.GetHashCode();
        }
    }
}
