using System;
using System.Reflection;

// Stands for a function object of the gadget's script: the bridge calls its default member.
[DefaultMember("Call")]
public class ScriptFunction
{
  readonly Func<object[], object> body;

  public ScriptFunction(Func<object[], object> body) { this.body = body; }

  public object Call(params object[] args) => body(args);
}
