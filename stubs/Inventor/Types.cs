// Stand-in for the CAD host's interop assembly (namespace Inventor): the types and members that
// the add-in names, written from its callers, with small in-memory classes behind them. Not the
// host: it keeps documents, bodies and attributes in memory and draws nothing.
namespace Inventor
{
    public enum ColorBindingEnum { kOverallColor, kPerVertexColors }
    public enum CurveTypeEnum { kLineSegmentCurve, kCircleCurve, kCircularArcCurve, kUnknownCurve }
    public enum DerivedComponentStyleEnum { kDeriveAsMultipleBodies, kDeriveAsSingleBodyNoSeams }
    public enum DockingStateEnum { kFloat, kDockTop, kDockBottom, kDockLeft, kDockRight }
    public enum DocumentTypeEnum { kUnknownDocumentObject, kPartDocumentObject, kAssemblyDocumentObject }
    public enum EventTimingEnum { kBefore, kAfter, kAbort }
    public enum HandlingCodeEnum { kEventNotHandled, kEventHandled, kEventCanceled }
    public enum InferredTypeEnum { kNoInference, kInferredPoint }
    public enum MouseButtonEnum { kLeftMouseButton, kMiddleMouseButton, kRightMouseButton }
    public enum PartFeatureExtentDirectionEnum { kPositiveExtentDirection, kNegativeExtentDirection, kSymmetricExtentDirection }
    public enum PartFeatureOperationEnum { kJoinOperation, kCutOperation, kIntersectOperation, kNewBodyOperation }
    public enum SelectionFilterEnum { kPartFaceFilter, kPartEdgeFilter, kPartEdgeLinearFilter, kWorkAxisFilter, kWorkPlaneFilter }
    public enum SurfaceTypeEnum { kPlaneSurface, kCylinderSurface, kConeSurface, kTorusSurface, kUnknownSurface }
    public enum SweepTypeEnum { kPathSweepType }
    public enum UnitsTypeEnum { kMillimeterLengthUnits, kCentimeterLengthUnits, kMeterLengthUnits, kInchLengthUnits, kFootLengthUnits, kYardLengthUnits, kMileLengthUnits, kMilLengthUnits }
    public enum ValueTypeEnum { kStringType, kDoubleType, kIntegerType, kInt32Type }
    public enum BrowserNodeDisplayStateEnum { kDefaultDisplayState }
    public enum SelectionDeviceEnum { kGraphicsWindowSelection, kBrowserSelection }
    public enum CommandTypesEnum { kShapeEditCmdType, kFilePropertyEditCmdType }
    public enum ObjectTypeEnum { kFaceObject, kEdgeObject }
}
