public class ConsoleCommand : System.IComparable<ConsoleCommand> {
  // The :CommandNameHere string which is matched against when the user
  // inputs a command.
  public string m_name;
  // The delegate to run when the command is needed to be ran.
  // If it is null, then no command will be executed!
  public CommandDelegate m_delegate;
  // Any parameters a command might have associated with it.
  public ConsoleCommand[] m_params;
  // Name of the usage to use when displaying a command usage. Reasons why
  // you wouldn't just provide the command itself is because of parameters also
  // not being verbose enough about how to use the command correctly.
  public string m_usage;

  public ConsoleCommand(string name) : this(name, null, string.Empty, null) { }

  public ConsoleCommand(string name, CommandDelegate d) : this(name, d, string.Empty, null) { }

  public ConsoleCommand(string name, string usage) : this(name, null, usage, null) { }

  public ConsoleCommand(string name, CommandDelegate d, string usage) : this(name, d, usage, null) { }

  public ConsoleCommand(string name, CommandDelegate d, params ConsoleCommand[] ps) : this(name, d, string.Empty, ps) { }

  // Provide ONLY parameters for a one-size fits all command solution.
  public ConsoleCommand(string name, params ConsoleCommand[] ps) : this(name, null, string.Empty, ps) { }

  public ConsoleCommand(string name, string usage, params ConsoleCommand[] ps) : this(name, null, usage, ps) { }

  public ConsoleCommand(string name, CommandDelegate d, string usage, params ConsoleCommand[] ps) {
    // m_params is null from the constructors that pass null, and an empty array when a params
    // constructor gets no parameters.
    m_name = name; m_delegate = d; m_usage = usage; m_params = ps;
  }

  // Special parameter which allows for any value to be used.
  public static ConsoleCommand UserParameter = new ConsoleCommand("_USERPARAM_");
  // Special parameter which will display the command including param usages when inputted.
  public static string QueryParameters = "_query";

  public static ConsoleCommand UserParameters(int c) {
    // This one static instance sits at the bottom of every chain, so changing its fields changes
    // all of them.
    ConsoleCommand c0 = ConsoleCommand.UserParameter;
    if (c > 1) {
      for (int i = 0; i < c - 1; i++) {
        // Each pass wraps the previous chain as the only parameter, so c of 3 gives three nested
        // user parameters. A c of 1, 0 or less returns the shared UserParameter itself.
        c0 = new ConsoleCommand("_USERPARAM_", c0);
      }
    }
    return c0;
  }

  public int CompareTo(ConsoleCommand p) {
    // A null p or a null m_name throws here.
    return m_name.CompareTo(p.m_name);
  }

  public override bool Equals(System.Object obj) {
    if (obj == null) {
      return false;
    }

    ConsoleCommand p = obj as ConsoleCommand;
    // The cast to object avoids calling the overloaded == and recursing.
    if ((System.Object)p == null) {
      return false;
    }

    // Equality, the operators and the hash use only name and delegate, never m_params or m_usage.
    return m_name == p.m_name && m_delegate == p.m_delegate;
  }

  public bool Equals(ConsoleCommand p) {
    if ((object)p == null) {
      return false;
    }

    return m_name == p.m_name && m_delegate == p.m_delegate;
  }

  public override int GetHashCode() {
    return m_name.GetHashCode() ^ (m_delegate != null ? m_delegate.GetHashCode() : 0);
  }

  public static bool operator ==(ConsoleCommand a, ConsoleCommand b) {
    if (System.Object.ReferenceEquals(a, b)) {
      return true;
    }

    if (((object)a == null) || ((object)b == null)) {
      return false;
    }

    return a.m_name == b.m_name && a.m_delegate == b.m_delegate;
  }

  public static bool operator !=(ConsoleCommand a, ConsoleCommand b) {
    return !(a == b);
  }
}
