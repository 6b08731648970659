// Stand-in for the FluentCommandLineParser library (namespace Fclp), which no registry serves.
// Only the members eg.cli calls: Setup(property).As(short, long).SetDefault(value), Parse(args)
// and Object. "-x value" or "--name value" sets the property; a bool option alone means true.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;

namespace Fclp
{
    public class FluentCommandLineParser<T> where T : new()
    {
        private readonly List<ICommandLineOption> m_options = new List<ICommandLineOption>();

        public FluentCommandLineParser()
        {
            Object = new T();
        }

        /// <summary>
        /// The object whose properties receive the defaults and the parsed values.
        /// </summary>
        public T Object { get; private set; }

        public CommandLineOption<TProperty> Setup<TProperty>(Expression<Func<T, TProperty>> propertyPicker)
        {
            var property = (PropertyInfo)((MemberExpression)propertyPicker.Body).Member;
            var option = new CommandLineOption<TProperty>(value => property.SetValue(Object, value));
            m_options.Add(option);
            return option;
        }

        /// <summary>
        /// Unknown arguments are skipped; a value that does not convert leaves the property as it was.
        /// </summary>
        public void Parse(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                ICommandLineOption option = m_options.Find(o => o.Matches(args[i]));
                if (option != null)
                {
                    string value = i + 1 < args.Length ? args[i + 1] : null;
                    if (option.Apply(value))
                    {
                        i++;
                    }
                }
            }
        }
    }

    public interface ICommandLineOption
    {
        bool Matches(string arg);

        /// <summary>
        /// Sets the property from the argument after the option; true when that argument was used.
        /// </summary>
        bool Apply(string value);
    }

    public class CommandLineOption<TProperty> : ICommandLineOption
    {
        private readonly Action<TProperty> m_setter;
        private char m_shortName;
        private string m_longName;

        internal CommandLineOption(Action<TProperty> setter)
        {
            m_setter = setter;
        }

        public CommandLineOption<TProperty> As(char shortOption, string longOption)
        {
            m_shortName = shortOption;
            m_longName = longOption;
            return this;
        }

        public CommandLineOption<TProperty> SetDefault(TProperty value)
        {
            m_setter(value);
            return this;
        }

        public bool Matches(string arg)
        {
            return arg == "-" + m_shortName || arg == "--" + m_longName;
        }

        public bool Apply(string value)
        {
            bool isSwitch = typeof(TProperty) == typeof(bool);
            if (value != null && !(isSwitch && value.StartsWith("-", StringComparison.Ordinal)))
            {
                try
                {
                    m_setter((TProperty)TypeDescriptor.GetConverter(typeof(TProperty)).ConvertFromInvariantString(value));
                    return true;
                }
                catch (Exception)
                {
                    // Not a value of this option's type: a switch then stands alone.
                }
            }
            if (isSwitch)
            {
                m_setter((TProperty)(object)true);
            }
            return false;
        }
    }
}
