/*
 * Stand-in for the game's health model (namespace Ascent.Entities): a body of named parts, each
 * with a maximum; injuries on parts that bleed until treated, hurt, and heal through Restore;
 * blood loss over game time, pain, downed and dead. Bleed rates are fractions of the blood per
 * game hour.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ascent.Entities
{
    public class DamageTypeDec : Dec.Dec
    {
        /// <summary>Bleed per point of damage, as a fraction of the blood per game hour (×0.01).</summary>
        public float BleedFactor;
        /// <summary>What a wound of this type is called, e.g. "cut".</summary>
        public string InjuryLabel;
        public float PainFactor = 1f;
    }

    public class DamageData
    {
        public float Amount;
        public float Penetration;
        public DamageTypeDec Type;
        public string HitPart;
        public string ReportLabel;
    }

    public class BodyPartData
    {
        public string Name;
        public string Label;
        public float MaxHealth;
        /// <summary>Losing this part's health kills (head, neck, torso).</summary>
        public bool Vital;
    }

    public class BodyDec
    {
        public readonly Dictionary<string, BodyPartData> AllParts = new Dictionary<string, BodyPartData>();
        public static BodyDec Human()
        {
            var b = new BodyDec();
            void P(string n, float max, bool vital = false) => b.AllParts[n] = new BodyPartData { Name = n, Label = System.Text.RegularExpressions.Regex.Replace(n, "(?<=[a-z])([A-Z])", " $1").ToLowerInvariant(), MaxHealth = max, Vital = vital };
            P("Head", 25, true); P("Neck", 20, true); P("Torso", 40, true);
            P("LeftArm", 30); P("LeftHand", 15); P("RightArm", 30); P("RightHand", 15);
            P("LeftLeg", 35); P("LeftFoot", 15); P("RightLeg", 35); P("RightFoot", 15);
            return b;
        }
    }

    public class HealthProps { public BodyDec Body = BodyDec.Human(); }

    public class Injury
    {
        private float amount;
        private bool isTreated;
        private float treatmentQuality;
        private float bleedRate;
        public DamageTypeDec Type { get; }
        public string ReportLabel { get; }
        public float Amount => amount;
        public bool IsTreated => isTreated;
        public float TreatmentQuality => treatmentQuality;
        public float BleedRate => bleedRate;
        /// <summary>This wound's share of the pain (treated wounds hurt half as much).</summary>
        public float Pain => amount * (Type?.PainFactor ?? 1f) * (isTreated ? 0.5f : 1f) / 40f;

        public Injury(DamageData data, BodyPartData part)
        {
            Type = data.Type;
            ReportLabel = data.ReportLabel;
            SetAmount(data.Amount, part);
        }

        internal void SetBleed(float value) => bleedRate = value;

        public void SetAmount(float value, BodyPartData part)
        {
            amount = Math.Clamp(value, 0f, part?.MaxHealth ?? float.MaxValue);
            if (!isTreated) bleedRate = amount * (Type?.BleedFactor ?? 0f) * 0.01f;
        }

        /// <summary>Bandages the wound: it stops bleeding and heals by the quality.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Treat(float quality)
        {
            isTreated = true;
            treatmentQuality = Math.Clamp(quality, 0f, 1.5f);
            bleedRate = 0f;
        }
    }

    public class HealthTracker
    {
        protected Entity Owner;
        protected bool dead;
        public HealthTracker(Entity owner) { Owner = owner; }
        public virtual bool IsDead => dead;
        public virtual bool IsDowned => false;
        public virtual void Damage(DamageData damage) { }
        public virtual void Restore(float value) { }
        public void Kill() { dead = true; }
    }

    public class ComplexHealthTracker : HealthTracker
    {
        /// <summary>Health restored per game second spread over the wounds (treated ones heal by their quality).</summary>
        public const float HealPerSecond = 0.002f;
        public HealthProps Props { get; } = new HealthProps();
        public Dictionary<string, List<Injury>> Injuries { get; } = new Dictionary<string, List<Injury>>();
        public float BloodLoss { get; private set; }

        public ComplexHealthTracker(Entity owner) : base(owner) { }
        internal void SetBloodLoss(float value) => BloodLoss = value;

        public IEnumerable<Injury> AllInjuries => Injuries.Values.SelectMany(l => l).ToList();
        public float BleedRate => AllInjuries.Sum(i => i.BleedRate);
        public float GetScaledMaxHealthFor(string part) => Props.Body.AllParts.TryGetValue(part, out var p) ? p.MaxHealth : 0f;
        public float GetTotalDamageFor(string part) => Injuries.TryGetValue(part, out var l) ? l.Sum(i => i.Amount) : 0f;
        private float MaxTotal => Props.Body.AllParts.Values.Sum(p => p.MaxHealth);
        public float CurrentHealth => IsDead ? 0f : Math.Clamp(1f - Props.Body.AllParts.Keys.Sum(p => Math.Min(GetTotalDamageFor(p), GetScaledMaxHealthFor(p))) / MaxTotal - BloodLoss * 0.5f, 0f, 1f);
        public float HealthRatio => CurrentHealth;
        /// <summary>Treated wounds hurt half as much.</summary>
        public float Pain => AllInjuries.Sum(i => i.Pain);
        /// <summary>Game seconds until the blood runs out; negative when nothing bleeds.</summary>
        public double TimeUntilBleedout => BleedRate <= 0f ? -1d : (1f - BloodLoss) / BleedRate * 3600d;

        public override bool IsDead => dead || BloodLoss >= 1f
            || Props.Body.AllParts.Values.Any(p => p.Vital && GetTotalDamageFor(p.Name) >= p.MaxHealth);
        public override bool IsDowned => !IsDead && (Pain >= 0.8f || BloodLoss >= 0.6f || CurrentHealth < 0.3f);

        public override void Damage(DamageData damage)
        {
            if (damage?.Type == null || IsDead) return;
            var part = damage.HitPart != null && Props.Body.AllParts.ContainsKey(damage.HitPart) ? damage.HitPart : "Torso";
            AddInjury(part, new Injury(damage, Props.Body.AllParts[part]));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void AddInjury(string bodyPart, Injury injury)
        {
            if (!Injuries.TryGetValue(bodyPart, out var list)) Injuries[bodyPart] = list = new List<Injury>();
            list.Add(injury);
        }

        /// <summary>Heals the wounds by value: treated ones by their quality, untreated ones slowly; blood comes back.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void Restore(float value)
        {
            if (value <= 0f || IsDead) return;
            foreach (var kv in Injuries)
            {
                Props.Body.AllParts.TryGetValue(kv.Key, out var part);
                foreach (var inj in kv.Value)
                    inj.SetAmount(inj.Amount - value * (inj.IsTreated ? 0.5f + inj.TreatmentQuality : 0.25f) * part.MaxHealth, part);
                kv.Value.RemoveAll(i => i.Amount <= 0f);
            }
            BloodLoss = Math.Max(0f, BloodLoss - value * 0.5f);
        }

        /// <summary>One game tick: bleeding, then healing.</summary>
        internal void Tick(double dt)
        {
            if (IsDead) return;
            BloodLoss = Math.Min(1f, BloodLoss + (float)(BleedRate * dt / 3600.0));
            Restore((float)(HealPerSecond * dt / 60.0));
        }
    }
}
