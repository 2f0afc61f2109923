/*
 * Fixed string keys for the address and procedure arguments.
 */
namespace Bookmarks;

public static class ArgumentKeys {
  public const string Address = "address";

  public const string Procedure = "procedure";
}
