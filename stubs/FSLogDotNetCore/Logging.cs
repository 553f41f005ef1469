// Stand-in for the product's own logging library (FSLogging / FSLogDotNetCore), which no package
// registry serves. It has only the members this library calls: each Logging call writes its message,
// formatted with its arguments when it has any, as an event of the subcomponent's EventSource,
// at the call's level, naming the subcomponent. A logging call never throws.
using System;
using System.Diagnostics.Tracing;

namespace FSLogDotNetCore
{
    // The product's code imports this namespace; nothing in it is called.
    internal static class Namespace { }
}

namespace FSLogging
{
    public abstract class LogComponent : EventSource
    {
        protected LogComponent() : base(EventSourceSettings.EtwSelfDescribingEventFormat) { }
    }

    public class LogSubcomponent
    {
        public LogComponent Component { get; }
        public int Id { get; }
        public string Name { get; }

        public LogSubcomponent(LogComponent component, int id, string name)
        {
            Component = component;
            Id = id;
            Name = name;
        }
    }

    public static class Logging
    {
        public static void FSLogError(LogSubcomponent subcomponent, string message, params object[] args) =>
            Log(EventLevel.Error, subcomponent, message, args);

        public static void FSLogWarning(LogSubcomponent subcomponent, string message, params object[] args) =>
            Log(EventLevel.Warning, subcomponent, message, args);

        public static void FSLogInformation(LogSubcomponent subcomponent, string message, params object[] args) =>
            Log(EventLevel.Informational, subcomponent, message, args);

        static void Log(EventLevel level, LogSubcomponent subcomponent, string message, object[] args)
        {
            try
            {
                if (args != null && args.Length > 0)
                    message = string.Format(message, args);
            }
            catch (FormatException)
            {
                // the message holds braces that are not placeholders
                message += " " + string.Join(" ", args);
            }
            subcomponent.Component.Write("Log", new EventSourceOptions { Level = level },
                new { Subcomponent = subcomponent.Name, Message = message });
        }
    }
}
