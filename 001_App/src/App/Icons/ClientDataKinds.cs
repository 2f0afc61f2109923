/*
 * Constant string tags naming client data kinds; every value carries the client: prefix.
 */
namespace App.Icons;

public static class ClientDataKinds
{
  public const string ShapeTag = "client:shape";

  public const string BytesTag = "client:bytes";

  public const string SurfaceTag = "client:surface";

  public const string ResourceTag = "client:resource";
}
