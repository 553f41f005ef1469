/*
 * Defines the ImportExport event source and the General subcomponent that the other classes pass
 * to their logging calls.
 */
using FSLogging;
using System.Diagnostics.Tracing;

namespace DotNetImportExport
{
    [EventSource(Name = "ImportExport", Guid = "68C77288-126A-4840-B000-22463EC0DBC3")]
    class Logger : LogComponent
    {
        public static Logger Base = new Logger();
        public static LogSubcomponent General = new LogSubcomponent(Base, 1, "General");
    }
}
