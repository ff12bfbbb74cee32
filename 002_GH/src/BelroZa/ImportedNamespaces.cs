// Namespaces that files of this assembly import but that hold no types (an empty namespace does not cross assemblies).
namespace Yolo.Utils
{
}

namespace Yolo.Drawing
{
}

namespace Yolo.Entities.Semantic
{
}
