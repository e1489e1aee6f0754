namespace WelroNor.PrimeSwampNPCs;

/// <summary>
/// The phases of FarmerClock. Seeking is the default, where a clock starts and what Interrupted
/// falls back to.
/// </summary>
internal enum FarmerPhase { Seeking, Walking, Pausing, Working, Interrupted }
