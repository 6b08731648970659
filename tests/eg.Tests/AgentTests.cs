/*
 * Tests the agent's signer matching and its package signature check, reaching its private
 * distinguished-name checkers through reflection. One test feeds hand-built subject names to
 * HasRDNs. It shows that a subject matches a checker whatever the order and quoting of its parts,
 * and fails when an expected part is missing. The other test runs CheckSignature on a signed
 * package, an unsigned one, a copy altered by one bit, and the signed package against a checker
 * list that does not accept its signer.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using CPI.DirectoryServices;
using eg.aim.agent;
using Xunit;

namespace eg.Tests
{
    public class AgentTests
    {
        /// <summary>
        /// One agent serves both tests, and its fields are only read.
        /// </summary>
        readonly Agent m_agent = new Agent(NLog.LogManager.GetLogger("AgentTests"));

        DN Checker(string name)
        {
            // Reads a private instance field by name; if the field is renamed, GetField returns
            // null and the GetValue call throws a NullReferenceException.
            return (DN)typeof(Agent).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(m_agent);
        }

        [Fact]
        public void SignerSubjectMatchesCheckerInAnyOrderAndQuoting()
        {
            // Mono prints a subject country first and quotes values that hold commas.
            var subject = new DN("C=US, S=Example State, L=Example City, O=\"Amazon Web Services, Inc.\", CN=\"Amazon Web Services, Inc.\"");
            Assert.True(m_agent.HasRDNs(subject, Checker("bellatiaDNChecker").RDNs));
            // The same subject must not match the alternative checker, so the two checkers hold
            // different sets of parts.
            Assert.False(m_agent.HasRDNs(subject, Checker("bellatiaAltDNChecker").RDNs));

            var withExtraOU = new DN("C=US, S=Example State, L=Example City, O=Amazon Services LLC, OU=Software Services, OU=Extra, CN=Amazon Services LLC");
            // Extra parts, such as a second OU, do not stop a match: the subject only has to
            // contain every part the checker holds.
            Assert.True(m_agent.HasRDNs(withExtraOU, Checker("bellatiaAltDNChecker").RDNs));

            var lacksLocality = new DN("C=US, S=Example State, O=\"Amazon Web Services, Inc.\", CN=\"Amazon Web Services, Inc.\"");
            // Dropping L breaks the match, so every part in the checker must be present in the
            // subject.
            Assert.False(m_agent.HasRDNs(lacksLocality, Checker("bellatiaDNChecker").RDNs));
        }

        [Fact]
        public void SignatureCheckPassesOnlyAnIntactTrustedSignature()
        {
            var checkers = new List<DN> { Checker("bellatiaDNChecker"), Checker("bellatiaAltDNChecker") };
            string folder = TestSettings.NewFolder("packages");
            string signed = Packages.Signed(Path.Combine(folder, "signed.msi"));
            Assert.True(m_agent.CheckSignature(signed, checkers));

            Assert.False(m_agent.CheckSignature(Packages.Unsigned(Path.Combine(folder, "unsigned.msi")), checkers));

            string altered = Path.Combine(folder, "altered.msi");
            byte[] bytes = File.ReadAllBytes(signed);
            // Flips the lowest bit of the byte at offset 1024, so the copy differs from the signed
            // file by a single bit.
            bytes[1024] ^= 1;
            File.WriteAllBytes(altered, bytes);
            Assert.False(m_agent.CheckSignature(altered, checkers));

            // A genuine, intact signature still fails when its signer is not matched by any of the
            // given checkers.
            Assert.False(m_agent.CheckSignature(signed, new List<DN> { Checker("partnerDNChecker") }));
        }
    }
}
