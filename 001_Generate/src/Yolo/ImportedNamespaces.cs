// Namespaces that files of this assembly import but that hold no types.
namespace Yolo.FloorplanMetadata
{
}

namespace Yolo.Utils
{
}
