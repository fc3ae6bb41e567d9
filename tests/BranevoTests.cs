using System;
using System.Reflection;
using Xunit;

public class BranevoTests {
    private static readonly Type Program = Type.GetType("Branevo, Branevo");

    private static object Call(string method, params object[] args)
    {
        try { return Program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
        catch (TargetInvocationException exception) { throw exception.InnerException; }
    }

    [Fact]
    public void SelfTestExitsZero() => Assert.Equal(0, Call("Main", (object)new[] { "--self-test" }));
}
