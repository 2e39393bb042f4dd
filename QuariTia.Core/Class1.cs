/*
 * Declares an empty class whose parameterless constructor does nothing.
 */
namespace QuariTia.Core;

public class Class1
{
    public Class1()
    {
        
    }
}
