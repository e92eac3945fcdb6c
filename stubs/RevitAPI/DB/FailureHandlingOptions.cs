// Stand-in for Revit's API (host not available here): how a transaction handles its failures (its preprocessor and flags), kept as given.
namespace Autodesk.Revit.DB
{
    public class FailureHandlingOptions
    {
        private IFailuresPreprocessor _preprocessor;
        private bool _clearAfterRollback;
        private bool _delayedMiniWarnings;
        private bool _forcedModalHandling = true;

        /// <summary>Stand-in only: a copy of these options.</summary>
        internal FailureHandlingOptions Copy() => (FailureHandlingOptions)MemberwiseClone();
        public bool IsValidObject => true;

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { _preprocessor = preprocessor; return this; }
        public IFailuresPreprocessor GetFailuresPreprocessor() => _preprocessor;
        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) { _clearAfterRollback = clearAfterRollback; return this; }
        public bool GetClearAfterRollback() => _clearAfterRollback;
        public FailureHandlingOptions SetDelayedMiniWarnings(bool delayedMiniWarnings) { _delayedMiniWarnings = delayedMiniWarnings; return this; }
        public bool GetDelayedMiniWarnings() => _delayedMiniWarnings;
        public FailureHandlingOptions SetForcedModalHandling(bool forcedModalHandling) { _forcedModalHandling = forcedModalHandling; return this; }
        public bool GetForcedModalHandling() => _forcedModalHandling;
    }
}
