// Stand-in for Revit's API (host not available here): the ids of Revit's own failures, grouped as Revit groups them (each id a fixed GUID made from its name).
using System;
using System.Security.Cryptography;
using System.Text;

namespace Autodesk.Revit.DB
{
    public static class BuiltInFailures
    {
        /// <summary>
        /// Each id here is a GUID hashed from the failure's name, so it stays the same across runs
        /// and differs between names, but it is not the GUID Revit itself gives that failure; only
        /// ids taken from this same class will compare equal.
        /// </summary>
        private static FailureDefinitionId Id(string name) => new FailureDefinitionId(new Guid(MD5.HashData(Encoding.UTF8.GetBytes("BuiltInFailures." + name))));

        public static class ConnectorFailures
        {
            public static FailureDefinitionId DisconnectedElements { get; } = Id("ConnectorFailures.DisconnectedElements");
            public static FailureDefinitionId ElementAssignedToDefaultSystem { get; } = Id("ConnectorFailures.ElementAssignedToDefaultSystem");
            public static FailureDefinitionId ElementsAreDisconnected { get; } = Id("ConnectorFailures.ElementsAreDisconnected");
            public static FailureDefinitionId ElementsNeedToBeDisconnected { get; } = Id("ConnectorFailures.ElementsNeedToBeDisconnected");
            public static FailureDefinitionId MultipleNetwork { get; } = Id("ConnectorFailures.MultipleNetwork");
            public static FailureDefinitionId NetworkValidityError { get; } = Id("ConnectorFailures.NetworkValidityError");
            public static FailureDefinitionId RbsNetworkValidityError { get; } = Id("ConnectorFailures.RbsNetworkValidityError");
        }

        public static class FamilyFailures
        {
            public static FailureDefinitionId FamilyDoesntMatchSystemPropertiesDisconnected { get; } = Id("FamilyFailures.FamilyDoesntMatchSystemPropertiesDisconnected");
        }

        public static class GroupFailures
        {
            public static FailureDefinitionId AtomTouchedNotAllowed { get; } = Id("GroupFailures.AtomTouchedNotAllowed");
            public static FailureDefinitionId AtomTouchedNotAllowedDelete { get; } = Id("GroupFailures.AtomTouchedNotAllowedDelete");
            public static FailureDefinitionId AtomViolationWhenMultiPlacedInstances { get; } = Id("GroupFailures.AtomViolationWhenMultiPlacedInstances");
            public static FailureDefinitionId AtomViolationWhenOnePlaceInstance { get; } = Id("GroupFailures.AtomViolationWhenOnePlaceInstance");
        }

        public static class OverlapFailures
        {
            public static FailureDefinitionId DuplicateInstances { get; } = Id("OverlapFailures.DuplicateInstances");
        }

        public static class SystemsFailures
        {
            public static FailureDefinitionId AddingOtherConnectedMembersToSystem { get; } = Id("SystemsFailures.AddingOtherConnectedMembersToSystem");
            public static FailureDefinitionId ElementsBelongToOtherSystem { get; } = Id("SystemsFailures.ElementsBelongToOtherSystem");
            public static FailureDefinitionId FamilyDoesntMatchSystemProperties { get; } = Id("SystemsFailures.FamilyDoesntMatchSystemProperties");
            public static FailureDefinitionId FamilyDoesntMatchSystemPropertiesWasDisconnected { get; } = Id("SystemsFailures.FamilyDoesntMatchSystemPropertiesWasDisconnected");
            public static FailureDefinitionId MismatchSystemType { get; } = Id("SystemsFailures.MismatchSystemType");
        }
    }
}
