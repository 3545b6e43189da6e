/*
 * Declares an empty SymeVia class whose constructor does nothing.
 */
namespace SymeVia
{
    public class SymeVia
    {
        public SymeVia()
        {
        }

    }
}
