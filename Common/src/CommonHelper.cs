/*
 * Declares an empty public class that has no members or behaviour.
 */
namespace Common
{
    public class CommonHelper
    {
    }
}
