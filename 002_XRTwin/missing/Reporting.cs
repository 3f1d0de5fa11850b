// The reporting timeline's types: IReportingController names them and nothing implements or calls
// it (dead code in the first commit), so they are empty.
namespace XRTwin.AppLogic.Behaviours.Reporting { public class XrTwinActivity { } }
namespace XRTwin.AppLogic.Scene.Reporting { public class LSTimelineControl { } }
namespace XRTwin.Core.Actions { public class LSKey { } public class LSInterval { } }
namespace XRTwin.Core.Scripting.Tasks { public class XrTwinTask { } }
