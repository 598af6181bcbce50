// Stand-in for the Revit 2025 API enumerations (Autodesk.Revit.DB): categories, built-in
// parameters and the small enums that the add-in names. The numbers are the stand-in's own, except
// the categories that the add-in compares with number literals, which carry those numbers.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Holds only the categories the add-in names; Revit's own enumeration has hundreds of members.
    /// </summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_CableTrayFitting = -2008126,
        OST_CommunicationDevices = -2001001,
        OST_Conduit = -2001002,
        OST_ConduitFitting = -2008128,
        OST_ConduitTags = -2001004,
        OST_DataDevices = -2001005,
        OST_DetailComponents = -2001006,
        OST_Doors = -2001007,
        OST_ElectricalEquipment = -2001040,
        OST_ElectricalFixtureTags = -2001009,
        OST_ElectricalFixtures = -2001060,
        OST_GenericAnnotation = -2001011,
        OST_GenericModel = -2001012,
        OST_LightingDeviceTags = -2001013,
        OST_LightingDevices = -2008087,
        OST_LightingFixtureTags = -2001015,
        OST_LightingFixtures = -2001120,
        OST_MEPSpaces = -2001017,
        OST_MultiCategoryTags = -2001018,
        OST_RvtLinks = -2001019,
        OST_SwitchSystem = -2001020,
        OST_Walls = -2001021,
        OST_Windows = -2001022,
        OST_CableTray = -2001023,
        OST_Lines = -2001024,
        OST_TextNotes = -2001025,
        OST_Dimensions = -2001026,
        OST_Rooms = -2001027,
        OST_Levels = -2001028,
        OST_Views = -2001029,
        OST_ElectricalCircuit = -2001030,
        OST_Wire = -2001031,
        OST_FireAlarmDevices = -2001032,
        OST_SecurityDevices = -2001033,
        OST_NurseCallDevices = -2001034,
        OST_TelephoneDevices = -2001035
    }

    /// <summary>
    /// Likewise lists only the parameters the add-in names, far fewer than Revit's enumeration.
    /// </summary>
    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_INSTANCE_COMMENTS = -1005001,
        ELEM_FAMILY_AND_TYPE_PARAM = -1005002,
        RBS_ELEC_CIRCUIT_NUMBER = -1005003,
        RBS_ELEC_CIRCUIT_PANEL_PARAM = -1005004,
        SYMBOL_NAME_PARAM = -1005005,
        ALL_MODEL_TYPE_NAME = -1005006,
        RBS_ELEC_LOADNAME = -1005007,
        ROOM_NAME = -1005008,
        ROOM_NUMBER = -1005009,
        VIEW_NAME = -1005010,
        INSTANCE_ELEVATION_PARAM = -1005011,
        RBS_CABLETRAY_HEIGHT_PARAM = -1005012,
        RBS_CABLETRAY_WIDTH_PARAM = -1005013,
        RBS_CONDUIT_DIAMETER_PARAM = -1005014,
        RBS_ELEC_APPARENT_CURRENT_PARAM = -1005015,
        RBS_ELEC_APPARENT_CURRENT_PHASEA_PARAM = -1005016,
        RBS_ELEC_APPARENT_CURRENT_PHASEB_PARAM = -1005017,
        RBS_ELEC_APPARENT_CURRENT_PHASEC_PARAM = -1005018,
        RBS_ELEC_APPARENT_LOAD = -1005019,
        RBS_ELEC_APPARENT_LOAD_PHASEA = -1005020,
        RBS_ELEC_APPARENT_LOAD_PHASEB = -1005021,
        RBS_ELEC_APPARENT_LOAD_PHASEC = -1005022,
        RBS_ELEC_CIRCUIT_LENGTH_PARAM = -1005023,
        RBS_ELEC_CIRCUIT_NAME = -1005024,
        RBS_ELEC_CIRCUIT_RATING_PARAM = -1005025,
        RBS_ELEC_CIRCUIT_START_SLOT = -1005026,
        RBS_ELEC_CIRCUIT_WIRE_NUM_GROUNDS_PARAM = -1005027,
        RBS_ELEC_CIRCUIT_WIRE_NUM_HOTS_PARAM = -1005028,
        RBS_ELEC_CIRCUIT_WIRE_NUM_NEUTRALS_PARAM = -1005029,
        RBS_ELEC_CIRCUIT_WIRE_SIZE_PARAM = -1005030,
        RBS_ELEC_NUMBER_OF_POLES = -1005031,
        RBS_ELEC_PANEL_MCB_RATING_PARAM = -1005032,
        RBS_ELEC_PANEL_TOTALESTLOAD_PARAM = -1005033,
        RBS_ELEC_PANEL_TOTALLOAD_PARAM = -1005034,
        RBS_ELEC_PANEL_TOTAL_DEMAND_CURRENT_PARAM = -1005035,
        RBS_ELEC_VOLTAGE = -1005036,
        RBS_FAMILY_CONTENT_DISTRIBUTION_SYSTEM = -1005037,
        RBS_FITTING_END_DIAMETER_PARAM = -1005038,
        DOOR_WIDTH = -1005039,
        FAMILY_WIDTH_PARAM = -1005040
    }

    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, DraftingView, Legend, EngineeringPlan, AreaPlan, Section, Detail, Report, PanelSchedule }
    public enum ViewFamily { Invalid, ThreeDimensional, FloorPlan, CeilingPlan, Legend, Drafting, Section, Schedule, PanelSchedule }
    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }
    public enum Domain { Undefined, DomainHvac, DomainElectrical, DomainPiping, DomainCableTrayConduit }
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Physical = 19, Reference = 20, NonEnd = 62, Logical = 64, AnyEnd = 129, MasterSurface = 256, Family = 512, BlankEnd = 1024, NodeReference = 2048 }
    public enum ConnectorProfileType { Invalid = -1, Round = 0, Rectangular = 1, Oval = 2 }
    public enum FamilyPlacementType { Invalid, OneLevelBased, OneLevelBasedHosted, TwoLevelsBased, ViewBased, WorkPlaneBased, CurveBased, CurveBasedDetail, CurveDrivenStructural, Adaptive }
    public enum FamilyInstanceReferenceType { Left, CenterLeftRight, Right, Front, CenterFrontBack, Back, Bottom, CenterElevation, Top, NotAReference, StrongReference, WeakReference }
    public enum SpatialElementBoundaryLocation { Finish, Center, CoreBoundary, CoreCenter }
    public enum TagOrientation { Horizontal, Vertical, AnyModelDirection }
    public enum TagMode { TM_ADDBY_CATEGORY, TM_ADDBY_MULTICATEGORY, TM_ADDBY_MATERIAL }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}
