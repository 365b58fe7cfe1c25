// Small replacement of the outside library Braroro.Elvovia.TC.Libs.Abstractions, written for this project.
using System;

namespace Braroro.Elvovia.TC.Libs.Abstractions
{
    public static class Clock
    {
        public static DateTime Now => DateTime.UtcNow;
    }

    public interface IsValidable
    {
        bool IsValid(out Exception ex);
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Config
{
    /// <summary>
    /// Names the configuration section a config class is bound from.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigSectionAttribute : Attribute
    {
        public ConfigSectionAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Util
{
    public class TimerOptions
    {
        public TimeSpan DueTime { get; set; }

        public TimeSpan Period { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Mapping
{
    public interface IMapperResolver
    {
        T Map<T>(object source);
    }

    public class MappingException : Exception
    {
        public MappingException(string message) : base(message)
        {
        }
    }
}
