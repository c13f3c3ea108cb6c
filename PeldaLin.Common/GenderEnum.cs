/*
 * Gender values for a user's default profile; UserData stores the value as nullable.
 */
namespace PeldaLin.Common
{
    public enum GenderEnum
    {
        Male = 0,
        Female = 1,
        NonBinary = 2,
        Other = 3
    }
}
