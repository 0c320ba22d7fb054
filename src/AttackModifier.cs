/*
 * Runs a status-effect system for a Unity unit, in which status effects bundle numeric and flag
 * effects and are received, stacked, copied or refreshed by a manager keyed on effect IDs. Each
 * frame the manager advances every listed status effect through its entry, tick and leave phases.
 * Whenever its list changes, it rebuilds each attribute from its base by adding all matching sums
 * and then multiplying by all matching factors, clamped to limits. Permanent effects change the
 * base itself. Attributes copy their results into plain fields that the player's movement reads,
 * and a lock flag shared by the manager's frame loop and its removal coroutine defers removals
 * asked for mid-loop.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

[System.Serializable]
public class AttackModifier : MonoBehaviour {
	public void Start () {
	}

	public void Update () {
	}
}

[System.Serializable]
public class AttrBoolean {
		public AttrBoolType type;
		public bool baseValue;

		/// <summary>
		/// The value copied out by UpdatePrimitive; it equals baseValue whenever no effect applies.
		/// </summary>
		public bool currentValue;

		public bool GetCurrentValue () {
			return currentValue;
		}

		public void Reset () {
			currentValue = baseValue;
		}

		/// <summary>
		/// Effects overwrite one another in list order, so the last one targeting this flag wins,
		/// and an empty list leaves the base. For example, base false with effects true then false
		/// ends false.
		/// </summary>
		public void Recalculate (List<EffectBoolean> effects) {
			currentValue = baseValue;

			foreach(EffectBoolean effect in effects)
			{
				currentValue = effect.value;
			}
		}
}

[System.Serializable]
public enum AttrBoolType {
		STUN  = 0,
}

[System.Serializable]
public class AttrNumber {
		public AttrNumberType type;
		public double baseValue;
		public double roofLimit;
		public double floorLimit;

		public double currentValue;

		public double GetCurrentValue () {
			return currentValue;
		}

		public void Reset () {
			currentValue = baseValue;
		}

		/// <summary>
		/// Only the base moves here, clamped to the limits; currentValue catches up at the next
		/// Recalculate or Reset. Example: base 10, SUM 5, roofLimit 12 gives 12.
		/// </summary>
		public void ModifyPermanently (EffectNumber effect) {
			if(effect.type == EffectNumberType.SUM)
				baseValue += effect.value;
			if(effect.type == EffectNumberType.MULTIPLY)
				baseValue *= effect.value;

			if(!(baseValue <= roofLimit))baseValue = roofLimit;
			if(!(baseValue >= floorLimit))baseValue = floorLimit;
		}

		/// <summary>
		/// Splitting into sums and multipliers makes list order irrelevant, because every addition
		/// comes before any product. Example: base 5 with effects ×2 and +3 gives (5+3)×2 = 16,
		/// never 13.
		/// </summary>
		public void Recalculate (List<EffectNumber> effects) {
			List<EffectNumber> sums = new List<EffectNumber>();
			List<EffectNumber> multis = new List<EffectNumber>();

			for(int i = 0; i < effects.Count; i++){
				if(effects[i].type == EffectNumberType.SUM) sums.Add(effects[i]);
				else
				{
					// Any type other than SUM is treated as a multiplier.
					multis.Add(effects[i]);
				}
			}

			currentValue = baseValue;

			foreach(EffectNumber effect in sums)
			{
				currentValue += effect.value;
				if(effect.permanent)
				{
					baseValue += effect.value;
				}
			}

			foreach(EffectNumber effect in multis)
			{
				currentValue *= effect.value;
				if(effect.permanent)
				{
					baseValue *= effect.value;
				}
			}

			// Negated comparisons also clamp NaN: NaN fails the roof test and lands on roofLimit,
			// which then passes the floor test, so it ends at roofLimit.
			if(!(currentValue <= roofLimit))currentValue = roofLimit;
			if(!(currentValue >= floorLimit))currentValue = floorLimit;
		}
}

[System.Serializable]
public enum AttrNumberType {
		/// <summary>
		/// ReapplyEffectsNumber walks the indices from 0 up to the member count, so these values
		/// must stay numbered from 0 without gaps.
		/// </summary>
		HEALTH  = 0,
		MOVESPEED  = 1,
}

[System.Serializable]
public class Effect : MonoBehaviour {
		public ApplyMode mode;
		private int id;

		/// <summary>
		/// SendIDToChildrenEffects assigns these IDs; an unassigned effect keeps 0, and the manager
		/// treats equal IDs as the same status effect.
		/// </summary>
		public void setID (int id) {
			this.id = id;
		}

		public int getID () {
			return id;
		}
}

[System.Serializable]
public class EffectBoolean : Effect {
		public AttrBoolType targetAttr;
		public bool value;
}

[System.Serializable]
public enum ApplyMode {
		ENTRY  = 0,
		TICK  = 1,
		LEAVE  = 2,
}

[System.Serializable]
public class EffectNumber : Effect {
		public EffectNumberType type;
		public AttrNumberType targetAttr;
		public double value;
		public bool permanent;

		/// <summary>
		/// Snapshot of value taken at Start, reused as the growth factor by StackValue.
		/// </summary>
		private double baseValue;

		public void Start () {
			baseValue = value;
		}

		/// <summary>
		/// Each call multiplies the current factor by the original one, so a 0.9 multiplier becomes
		/// 0.81 and then 0.729 on later calls; SUM effects are left unchanged.
		/// </summary>
		public void StackValue () {
			if(type == EffectNumberType.MULTIPLY)
				value *= baseValue;
		}

		public override string ToString () {
			return gameObject.name;
		}
}

[System.Serializable]
public enum EffectNumberType {
		SUM  = 0,
		MULTIPLY  = 1,
}

[System.Serializable]
[RequireComponent(typeof(UnitAttributes))]
[RequireComponent(typeof(PlayerControls))]
public class Player : MonoBehaviour {
		private PlayerControls controls;
		private UnitAttributes attr;
		
		public StatusEffect se;
		public StatusEffect se2;

		public void Start () {
			controls = GetComponent<PlayerControls>();
			attr = GetComponent<UnitAttributes>();
		}

		public void Update () {
			// A stunned unit neither moves nor reacts to the test keys.
			if(attr.stun) return;
			
			if(controls.right)
			{
				Vector3 position = transform.position;
				// Scaling by frame time makes moveSpeed units per second. Holding both directions
				// moves right and then back left by the same amount.
				position.x = (float)(transform.position.x + attr.moveSpeed * Time.deltaTime);
				transform.position = position;
			}
			
			if(controls.left)
			{
				Vector3 position = transform.position;
				position.x = (float)(transform.position.x - attr.moveSpeed * Time.deltaTime);
				transform.position = position;
			}
			
			// T and Y hand the two configured status effects to the manager, as if this unit had
			// received them.
			if(Input.GetKeyDown(KeyCode.T)) Tests();
			if(Input.GetKeyDown(KeyCode.Y)) Tests2();
		}

		public void Tests () {
			GetComponent<StatusEffectsManager>().OnStatusEffectReceive(se);
		}

		public void Tests2 () {
			GetComponent<StatusEffectsManager>().OnStatusEffectReceive(se2);
		}
}

[System.Serializable]
public class PlayerControls : MonoBehaviour {
		public bool right;
		public bool left;

		public void Update () {
			// Polled every frame, so these flags reflect keys held at this frame's Update.
			right = Input.GetKey("d") || Input.GetKey("right");
			left = Input.GetKey("a") || Input.GetKey("left");
		}
}

[System.Serializable]
public class SendIDToChildrenEffects : MonoBehaviour {
		public void Start () {
			// Numbering starts at 1, so any effect that was given an ID is distinct from an
			// unassigned one (0).
			int id = 1;
			
			// Components on this object and on every nested child are numbered in
			// GetComponentsInChildren order, including effects nested inside a status effect.
			foreach(Effect eff in GetComponentsInChildren<Effect>())
			{
				eff.setID(id);
				id++;
			}
		}
}

[System.Serializable]
public class StatusEffect : Effect {
		public List<Effect> effects;
		public Sprite icon;
		
		[Header("Duration Options")]
		public bool instant;
		public float duration;
		public float timerDuration;
		
		[Header("Tick-only")]
		public int totalTicks;
		public float delayInSecs;
		private float timerTick;
		private int ticksDone;
		
		[Header("Duplication Options")]
		public bool stackable;
		public bool independent;
		
		private StatusEffectsManager manager;
		private int stacks = 1;

		public void Start () {
			// Spacing ticks over totalTicks−1 gaps counts the tick done in OnEntry. Example:
			// duration 4 with totalTicks 5 gives 1-second gaps. With totalTicks of 1 or less, one
			// gap equals the whole duration.
			if(totalTicks > 1)
				delayInSecs = duration / (totalTicks - 1);
			else
				delayInSecs = duration;
		}

		public void OnEntry () {
			ApplyPermanentEffects(ApplyMode.ENTRY);
			// This entry tick counts toward ticksDone when the effect has tick-mode effects.
			Tick();
			
			// An instant effect leaves in the same call, running its LEAVE effects and a final
			// tick.
			if(instant) Expire();
		}

		public void OnFrame () {
			//Duration
			timerDuration += Time.deltaTime;
			// Removal is deferred while the manager iterates, so this effect can still get OnFrame
			// calls after expiring. Starting the timer over keeps it from expiring again at once.
			if(!(timerDuration <= duration)) 
			{
				Expire();
				timerDuration = 0;
			}
			
			//Tick
			if(ticksDone < totalTicks)
			{
				timerTick += Time.deltaTime;
				if(!(timerTick <= delayInSecs))
				{
					Tick();
					timerTick = 0;
				}
			}
		}

		public void OnLeave () {
			ApplyPermanentEffects(ApplyMode.LEAVE);
			Tick();
			RemoveFromManager();			
		}

		public void Stack () {
			// GetEffectsNumber repeats each numeric effect once per stack. With 2 stacks, +3 adds
			// 6 and ×2 multiplies by 4.
			stacks++;
			RefreshDuration();
			manager.ReapplyEffectsNumber(ApplyMode.ENTRY);
		}

		/// <summary>
		/// The last stack expires the effect.
		/// </summary>
		public void Pop () {
			if(stacks > 1)
			{
				stacks--;
				manager.ReapplyEffectsNumber(ApplyMode.ENTRY);
			}else Expire();
		}

		public void Tick () {
			// A status effect without tick-mode effects skips ticks entirely, and ticksDone stays
			// put.
			if(HasTickEffect())
			{
				ApplyPermanentEffects(ApplyMode.TICK);
				manager.ReapplyEffectsNumber(ApplyMode.TICK);
				// Growing the multipliers after the recalculation means a tick's attributes use
				// the factor from before that tick, and the grown factor shows from the next one.
				StackMultiplyTickEffects();
			}
		}

		public void RefreshDuration () {
			timerDuration = 0;
		}

		public void Expire () {
			OnLeave();
		}

		public void Purge () {
			RemoveFromManager();
		}

		public void SetManager (StatusEffectsManager manager) {
			this.manager = manager;
		}

		public List<EffectNumber> GetEffectsNumber () {
			List<EffectNumber> list = new List<EffectNumber>();
			
			foreach(Effect eff in effects)
			{
				EffectNumber eN = eff as EffectNumber;
				
				// Once per stack, so stacks add up through the sums-then-multipliers rule.
				for(int i = 0; eN && i < stacks; i++){
					list.Add(eN);
				}
			}
			
			return list;
		}

		public List<EffectBoolean> GetEffectsBoolean () {
			// The Unity object truth test keeps only entries that cast to a live EffectBoolean.
			return effects.FindAll(eff => eff as EffectBoolean).ConvertAll(eff => eff as EffectBoolean);
		}

		private void ApplyPermanentEffects (ApplyMode mode) {
			// Every TICK pass counts, even when no permanent effect has that mode.
			if(mode == ApplyMode.TICK) ticksDone++;
			
			bool happend = false;
			
			foreach(Effect eff in effects)
			{
				if(eff.mode == mode)
				{
					EffectNumber eN = eff as EffectNumber;
					
					if(eN && eN.permanent)
					{
						manager.GetUnitAttributes().ModifyPrimitivePermanently(eN);
						if(!happend) happend = true;
					}
				}
			}
			
			// Permanent changes touch only the base, so one ENTRY recalculation afterwards brings
			// current values in line. It is skipped when nothing changed.
			if(happend) manager.ReapplyEffectsNumber(ApplyMode.ENTRY);
		}

		private bool HasTickEffect () {
			foreach(Effect eff in effects)
			{
				if(eff.mode == ApplyMode.TICK)
					return true;
			}
			return false;
		}

		private void StackMultiplyTickEffects () {
			foreach(Effect eff in effects)
			{
				if(eff.mode == ApplyMode.TICK)
				{
					EffectNumber eN = eff as EffectNumber;
					
					if(eN && eN.type == EffectNumberType.MULTIPLY)
						eN.StackValue();
				}
			}
		}

		/// <summary>
		/// Having left, the effect starts from one stack when it is received again.
		/// </summary>
		private void RemoveFromManager () {
			stacks = 1;
			StartCoroutine(manager.RemoveStatusEffect(this));
		}
}

[System.Serializable]
[RequireComponent(typeof(UnitAttributes))]
public class StatusEffectsManager : MonoBehaviour {
		public List<StatusEffect> statusEffects;

		private UnitAttributes unitAttr;
		/// <summary>
		/// Set while Update walks statusEffects, so a removal requested during that walk waits
		/// instead of altering the list mid-iteration.
		/// </summary>
		private bool @lock;

		public void Start () {
			unitAttr = GetComponent<UnitAttributes>();
		}

		public void Update () {
			if(!@lock)
			{
				@lock = true;
				foreach(StatusEffect se in statusEffects)
				{
					se.OnFrame();
				}
				@lock = false;
			}
		}

		public void OnStatusEffectReceive (StatusEffect newSE) {
			// Only the first status effect with a matching ID is considered, and stackable is
			// checked before independent.
			StatusEffect existingSE = HasStatusEffectByID(newSE.getID());
			
			if(existingSE)
			{
				if(existingSE.stackable)
				{
					existingSE.Stack();
				}else if(existingSE.independent)
				{
					// An independent effect is listed again under the same ID, so several copies
					// run their own timers.
					AddStatusEffect(newSE);
				}else
				{
					existingSE.RefreshDuration();
				}
			}else
			{
				AddStatusEffect(newSE);
			}
		}

		public IEnumerator RemoveStatusEffect (StatusEffect deadSE) {
			if(@lock) 
			{
				// StartCoroutine runs this up to its first yield at once, so a removal asked for
				// inside OnFrame finds the lock set. It waits a frame, then retries through a
				// fresh coroutine started on the manager.
				yield return null;
				StartCoroutine(RemoveStatusEffect(deadSE));
			}else
			{
				@lock = true;
				for(int i = 0; i < statusEffects.Count; i++)
				{
					// Only this copy is removed, even when independent copies share its ID.
					if(statusEffects[i] == deadSE)
					{
						// The status effect component itself is destroyed, not just dropped from
						// the list.
						Destroy(statusEffects[i]);
						statusEffects.RemoveAt(i);
						break;
					}
				}
				@lock = false;
				// With the effect gone, TICK and LEAVE values are rebuilt from the remaining
				// effects over their ENTRY ones, and attributes with no matching effects fall back
				// to their base.
				ReapplyEffectsNumber(ApplyMode.TICK);
				ReapplyEffectsNumber(ApplyMode.LEAVE);
				ReapplyEffectsBoolean();
			}
		}

		public UnitAttributes GetUnitAttributes () {
			return unitAttr;
		}

		private void AddStatusEffect (StatusEffect newSE) {
			statusEffects.Add(newSE);
			// The newcomer's ENTRY effects are already counted before its OnEntry runs.
			ReapplyEffectsNumber(ApplyMode.ENTRY);
			ReapplyEffectsBoolean();
			
			// OnEntry reaches the manager through ApplyPermanentEffects and Tick, so the manager
			// must be set before it.
			newSE.SetManager(this);
			newSE.OnEntry();
		}

		/// <summary>
		/// Each recalculation considers only non-permanent effects of the given mode and the ENTRY
		/// ones, which hold while their status effect is listed. Every attribute type is visited,
		/// including those with no match, which resets them to base.
		/// </summary>
		public void ReapplyEffectsNumber (ApplyMode mode) {
			List<EffectNumber> everyEffect = new List<EffectNumber>();
			
			foreach(StatusEffect se in statusEffects)
			{
				foreach(EffectNumber eN in se.GetEffectsNumber())
				{
					everyEffect.Add(eN);
				}
			}

			List<EffectNumber> efects = new List<EffectNumber>();

			// Integer indices stand in for AttrNumberType members.
			for(int i = 0; i < System.Enum.GetValues(typeof(AttrNumberType)).Length; i++)
			{
				foreach(EffectNumber eN in everyEffect)
				{
					if((int)eN.targetAttr == i && !eN.permanent && (eN.mode == mode || eN.mode == ApplyMode.ENTRY))
					{
						efects.Add(eN);
					}
				}
				
				unitAttr.RecalculateAttrNumber((AttrNumberType)i, efects);
				// The list is reused for the next attribute, which is fine because Recalculate
				// copies entries into its own lists.
				efects.Clear();
			}
		}

		/// <summary>
		/// Flag effects hold, whatever their mode, while their status effect is in the list.
		/// </summary>
		public void ReapplyEffectsBoolean () {
			foreach(AttrBoolType type in System.Enum.GetValues(typeof(AttrBoolType)))
			{
				List<EffectBoolean> efects = new List<EffectBoolean>();
				
				foreach(StatusEffect se in statusEffects)
				{
					efects.AddRange(se.GetEffectsBoolean().FindAll(eB => eB.targetAttr == type));
				}
				
				unitAttr.RecalculateAttrBoolean(type, efects);
			}
		}

		private StatusEffect HasStatusEffectByID (int id) {
			foreach(StatusEffect se in statusEffects)
			{
				if(se.getID() == id) return se;
			}
			
			return null;
		}
}

[System.Serializable]
public class Unit : MonoBehaviour {
		public void OnStun (bool active) {
					
		}
}

[System.Serializable]
[RequireComponent(typeof(StatusEffectsManager))]
[RequireComponent(typeof(Unit))]
public class UnitAttributes : MonoBehaviour {
		public List<AttrNumber> numbers;
		public List<AttrBoolean> booleans;
		
		[Header("Primitives")]
		public double health;
		public double moveSpeed;
		public bool stun;
		
		private Unit unit;

		public void Start () {
			unit = GetComponent<Unit>();
			
			// Primitives start at base values. unit is fetched first because pushing the stun flag
			// calls OnStun.
			foreach(AttrNumber num in numbers)
			{
				num.Reset();
				UpdatePrimitive(num);
			}
			
			foreach(AttrBoolean boolean in booleans)
			{
				boolean.Reset();
				UpdatePrimitive(boolean);
			}
		}

		private AttrNumber GetAttrNumber (AttrNumberType targetType) {
			foreach(AttrNumber attr in numbers)
			{
				if(attr.type == targetType)
					return attr;
			}
			
			return null;
		}

		public void RecalculateAttrNumber (AttrNumberType type, List<EffectNumber> effectsNumber) {
			AttrNumber attr = GetAttrNumber(type);
			if(attr == null) return;
			// With no matching effects the attribute falls back to its base; an attribute type
			// absent from numbers is ignored.
			if(effectsNumber.Count > 0) attr.Recalculate(effectsNumber);
			else attr.Reset();
			
			UpdatePrimitive(attr);
		}

		public void RecalculateAttrBoolean (AttrBoolType type, List<EffectBoolean> effectsBoolean) {
			AttrBoolean attr = booleans.Find(boolean => boolean.type == type);
			if(attr == null) return;
			attr.Recalculate(effectsBoolean);
			
			UpdatePrimitive(attr);
		}

		/// <summary>
		/// Only the base changes; the public primitive fields update on the caller's next
		/// recalculation.
		/// </summary>
		public void ModifyPrimitivePermanently (EffectNumber effect) {
			AttrNumber attr = GetAttrNumber(effect.targetAttr);
			if(attr == null) return;
			attr.ModifyPermanently(effect);
		}

		public void UpdatePrimitive (AttrNumber attr) {
			switch(attr.type)
			{
				case AttrNumberType.HEALTH:
					health = attr.GetCurrentValue();
					break;
				case AttrNumberType.MOVESPEED:
					moveSpeed = attr.GetCurrentValue();
					break;
			}
		}

		public void UpdatePrimitive (AttrBoolean attr) {
			switch(attr.type)
			{
				case AttrBoolType.STUN:
					stun = attr.GetCurrentValue();
					// Unit is notified on every recalculation of the stun flag, not just when it
					// flips.
					unit.OnStun(stun);
					break;
			}
		}
}

[System.Serializable]
public class UnitHP : MonoBehaviour {
		public Transform owner;
		public UnitAttributes attr;

		public void Update () {
			// The health display tracks its owner every frame, offset 1.5 units upward.
			transform.position = owner.position;
			Vector3 position = transform.position;
			position.y = transform.position.y + 1.5f;
			transform.position = position;
		}
}
