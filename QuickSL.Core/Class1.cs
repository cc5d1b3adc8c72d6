/*
 * Declares an empty public class with no members in QuickSL.Core.
 */
namespace QuickSL.Core
{
    public class Class1
    {
    }
}
