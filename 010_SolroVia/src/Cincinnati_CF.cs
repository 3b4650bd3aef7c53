/*
 * Declares a class holding nothing but an empty constructor.
 */
namespace SolroVia
{
    class Cincinnati_CF
    {
        public Cincinnati_CF()
        {

        }

    }
}
