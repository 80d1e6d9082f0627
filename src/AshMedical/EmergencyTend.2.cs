using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using RenriMex.NativeKit;

namespace AshMedical;

/// <summary>
/// A colonist who is ABOUT TO DIE of blood loss makes the *assigned* Doctor drop whatever
/// they are labouring on and go treat them.
///
/// This runs as a POSTFIX on the work-priority decision and takes over whenever the normal
/// decision didn't already send the doctor to treat someone. It only requires that the patient
/// accepts treatment and can be reached, and aims the doctor straight at the patient.
/// </summary>
[GamePatch(typeof(DecisionNode_WorkByPriority), nameof(DecisionNode_WorkByPriority.TryGetTaskFor))]
internal static class EmergencyTend
{
    public static void Postfix(Agent agent, ref Task task, ref bool __result)
    {
        if (!MedicalTunables.AutoTreatEnabled) return;
        if (agent is not Human doctor) return;
        if (doctor.Faction != FactionDecOf.Player) return;
        // A colonist whose mind has broken does not go to work.
        if (doctor.Mental?.InMentalState == true) return;
        // Drafted is the player's word: a drafted colonist must not be re-pointed at a patient.
        if (doctor.Combat?.IsDrafted == true) return;

        // Already being sent to treat someone — that IS the emergency path.
        if (__result && task is TaskTendInjuries) return;

        // Colonists who set Doctor priority to 0 are not given this work.
        // Only the player's faction is touched.
        if (doctor.GetPriority(WorkTypeDefOf.Doctor) <= 0) return;

        Map map = doctor.Map;
        if (map == null) return;

        List<(Human Patient, ComplexHealthTracker Health)> bleeders = Bleeders(map);
        if (bleeders.Count == 0) return;

        // Patients another colonist has already claimed are skipped.
        var claimed = AutoTend.ClaimedPatients(map);

        // Most urgent first: whoever is closest to bleeding out.
        foreach (var (patient, ht) in bleeders.OrderBy(b => TimeLeft(b.Health)))
        {
            if (claimed.Contains(patient)) continue;
            // Won't accept treatment or unreachable... let the normal queue run.
            if (!Doctor.WillAcceptTreatment(patient, doctor)) continue;
            if (!Doctor.CanReach(doctor, patient)) continue;

            task = new TaskTendInjuries(doctor, patient);
            __result = true;
            MedicalMod.Log(
                $"[emergency] {doctor.ShortNameOrLabel} DROPS work → bleedout {patient.ShortNameOrLabel} " +
                $"(bleed={ht.BleedRate:P0}, {TimeLeft(ht):0}s to bleedout)");
            return;
        }
    }

    /// <summary>Is this tracker describing someone who is going to die without help?</summary>
    internal static bool IsEmergency(ComplexHealthTracker ht)
        => ht != null && ht.BleedRate > 0f &&
           (ht.TimeUntilBleedout <= MedicalTunables.EmergencyBleedoutSeconds ||
            ht.BleedRate >= MedicalTunables.EmergencyBleedRate);

    private static double TimeLeft(ComplexHealthTracker ht)
        => ht.TimeUntilBleedout < 0 ? double.MaxValue : ht.TimeUntilBleedout;

    private static double _stamp = double.NaN;
    private static Map _stampMap;
    private static List<(Human, ComplexHealthTracker)> _bleeders;

    /// <summary>
    /// Every bleeding emergency among the player's colonists on the given map, cached until the
    /// world clock moves or the map changes. The stamp is the world clock (it only moves when
    /// the game does) so a pause leaves the cache valid.
    /// </summary>
    private static List<(Human, ComplexHealthTracker)> Bleeders(Map map)
    {
        var stamp = World.Active?.Time.CurrentTime.TotalSeconds ?? 0;
        if (stamp != _stamp || !ReferenceEquals(map, _stampMap) || _bleeders == null)
        {
            _stamp = stamp;
            _stampMap = map;
            _bleeders = map.GetSpawnedEntities<Human>()
                .Where(h => h.Faction == FactionDecOf.Player &&
                            h.Health is ComplexHealthTracker t &&
                            IsEmergency(t))
                .Select(h => (h, (ComplexHealthTracker)h.Health))
                .ToList();
        }
        return _bleeders;
    }
}
