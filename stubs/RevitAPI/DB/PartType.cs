// Stand-in for Revit's API (host not available here): the part type of an MEP family (elbow, tee, cap...).
namespace Autodesk.Revit.DB
{
    public enum PartType
    {
        Normal = 0,
        DuctMounted = 1,
        JunctionBox = 2,
        AttachesTo = 3,
        BreaksInto = 4,
        Elbow = 5,
        Tee = 6,
        Transition = 7,
        Cross = 8,
        Cap = 9,
        TapPerpendicular = 10,
        TapAdjustable = 11,
        Offset = 12,
        Union = 13,
        PanelBoard = 14,
        Transformer = 15,
        SwitchBoard = 16,
        OtherPanel = 17,
        EquipmentSwitch = 18,
        Switch = 19,
        Wye = 20,
        LateralTee = 21,
        LateralCross = 22,
        Pants = 23,
        MultiPort = 24,
        SpudPerpendicular = 25,
        SpudAdjustable = 26,
        Damper = 27,
        HorizontalTakeOff = 28,
        ValveBreaksInto = 29,
        ValveNormal = 30,
        EndCap = 53,
        PipeMechanicalCoupling = 60,
        Undefined = 255
    }
}
