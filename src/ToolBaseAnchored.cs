/// <summary>
/// Abstract subclass of ToolBase that adds no members of its own.
/// </summary>
public abstract class ToolBaseAnchored : ToolBase {

}
