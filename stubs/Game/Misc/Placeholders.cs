// Stand-ins for namespaces of the game's libraries that the mod imports but uses nothing of (SGUI, FullInspector,
// Pathfinding, Brave): one empty type each, so that the namespace exists.
namespace SGUI { public class SGUIPlaceholder { } }
namespace FullInspector { public class FullInspectorPlaceholder { } }
namespace Pathfinding { public class PathfindingPlaceholder { } }
namespace Brave { public class BravePlaceholder { } }
