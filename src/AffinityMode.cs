namespace EFT_FPS_PLZ;

/// <summary>Which cores the game may run on: all, the performance cores, or one AMD CCD.</summary>
public enum AffinityMode { AllCores, PerfCoresOnly, CCD0Only, CCD1Only }
