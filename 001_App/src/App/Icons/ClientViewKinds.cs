/*
 * String identifiers for client view kinds, each prefixed with client:.
 */
namespace App.Icons;

public static class ClientViewKinds
{
  public const string DesignerSurface = "client:designer-surface";

  public const string Graph = "client:graph";

  /// <summary>
  /// ControlFlow and CallGraph are internal, so code outside this assembly cannot reference them.
  /// </summary>
  internal const string ControlFlow = "client:control-flow";

  internal const string CallGraph = "client:call-graph";

  public const string Hex = "client:hex";

  public const string Resources = "client:resources";
}
