// SoltaRexScript, activities: joined to the start.
namespace SoltaRex
{
    public partial class SoltaRexScript
    {
    }
}
