/*
 * Adds nothing to BaseVM; it inherits the visibility flags and hide command.
 */
namespace Rain
{
    public class DanmuListVM : BaseVM
    {
    }
}
