/*
 * Declares an empty public class in the shared namespace.
 */
namespace DalnoNo.Shared;

public class Class1
{
}
