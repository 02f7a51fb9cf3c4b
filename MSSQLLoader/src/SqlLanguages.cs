/*
 * The two languages; Main sets ControlSystem.Region to one of them.
 */
namespace MSSQLLoader
{
    public enum SqlLanguages
    {
        De,
        En
    }
}
