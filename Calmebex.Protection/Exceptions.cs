namespace Calmebex.Protection;

/// <summary>A safe refusal: the operation stopped before changing anything.</summary>
public sealed class ProtectionRefusedException(string message) : Exception(message);

/// <summary>The operation stopped midway: part of the protection may be applied.</summary>
public sealed class ProtectionPartialFailureException(string message, Exception inner) : Exception(message, inner);
