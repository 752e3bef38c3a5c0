/*
 * Declares a fence model that adds nothing to its Entity base.
 */
namespace DefaultNamespace
{
    public class FenceModel : Entity.Entity
    {
    }
}
