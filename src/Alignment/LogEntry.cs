/*
 * Plain record for one log line: every field has a default, so a partly filled entry can still be
 * written, the time is taken when the object is created, and the level defaults to
 * SizeClass.Large.
 */
namespace Alignment
{
    using System;
    using App.Resources;

    public sealed class LogEntry
    {
        public DateTime CreatedUtc = System.DateTime.UtcNow;

        public SizeClass Level = SizeClass.Large;

        public string Source = StringTable.cv();

        public string Message = StringTable.cv();

        public string ExceptionType = StringTable.cv();

        public string ExceptionMessage = StringTable.cv();

        public string StackTrace = StringTable.cv();

        public string AppVersion = StringTable.cv();

        public string InformationalVersion = StringTable.cv();

        public string Detail = StringTable.cv();
    }
}
