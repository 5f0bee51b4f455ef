namespace Calmebex.Core;

/// <summary>Browsers the protection configures.</summary>
public enum Browser { Chrome, Edge, Brave, Firefox }

/// <summary>Declared state of the layers on this machine, as ProtectionEvaluator reads it.</summary>
public enum ProtectionLevel { Unknown, Inactive, Partial, Active }

/// <summary>The declared level combined with the last proof of the block.</summary>
public enum EffectiveState { Unknown, NotApplied, Incomplete, AppliedUnverified, NotBlocking, Confirmed }

/// <summary>The single suggested next step.</summary>
public enum NextStep { Activate, ReviewProtection, VerifyBlocking, SelfExclude, SeekSupport, FollowProgress }

/// <summary>State of a fixed milestone of the journey.</summary>
public enum MilestoneState { ReachedNow, ReachedBefore, Ahead }

/// <summary>Layer that a probe of the block tests.</summary>
public enum BlockLayer { PolicyDirect, PolicyPac, SystemHosts }

/// <summary>What one probe observed.</summary>
public enum ProbeOutcome { Blocked, NotBlocked, Inconclusive }
