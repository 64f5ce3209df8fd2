namespace SyvaLix.App;

internal static class AgentMode { public static void ActivateAgent() => throw new NotImplementedException("Install, service and agent"); }

internal sealed class AgentContext : ApplicationContext { public AgentContext() => throw new NotImplementedException("Install, service and agent"); }
