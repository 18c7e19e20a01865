/// <summary>
/// A console command handler. args[0] is ConsoleCommand.QueryParameters when the console asks for
/// completions; otherwise args holds the typed words. The returned text is printed (null for
/// nothing).
/// </summary>
public delegate string CommandDelegate(params string[] args);
