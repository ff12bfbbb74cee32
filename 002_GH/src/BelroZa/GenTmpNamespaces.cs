// TEMP (helper gen): empty namespaces until their owners add them.
namespace Yolo.Drawing
{
}

namespace Yolo.Entities.Semantic
{
}
