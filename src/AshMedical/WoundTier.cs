/*
 * Four ordered wound severity levels, None (0) through Fatal (3).
 */
using HarmonyLib;
using static AshMedical.MedicalMod;

namespace AshMedical
{
    internal enum WoundTier { None = 0, Minor = 1, Major = 2, Fatal = 3 }
}
