// The example does the host's part: it builds the scene as the inspector would, then plays one frame
// of 0.1 s for each line of standard input, whose words are the keys down in that frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class Program {
	public static void Main () {
		(Player player, UnitHP hp) = Build();
		// The manager is looked up once; its statusEffects list is printed after every frame, so
		// the output shows effects as they come and go.
		StatusEffectsManager manager = player.GetComponent<StatusEffectsManager>();
		string line;
		for(int frame = 1; (line = Console.ReadLine()) != null; frame++)
		{
			// Words are lowercased and split with empty entries dropped, so a blank line plays a
			// frame with no keys and "T" matches the lowercased KeyCode name that GetKeyDown
			// checks.
			Engine.PlayFrame(0.1f, line.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
			Console.WriteLine("{0} x={1:0.##} hp=({2:0.##}, {3:0.##}) health={4} moveSpeed={5} stun={6} effects=[{7}]",
				frame, player.transform.position.x, hp.transform.position.x, hp.transform.position.y,
				hp.attr.health, hp.attr.moveSpeed, hp.attr.stun, string.Join(", ", manager.statusEffects.Select(se => se.name)));
		}
	}

	public static (Player, UnitHP) Build () {
		// NewScene clears the engine's objects, coroutines and keys, so each call builds a fresh
		// scene; the tests call Build once per test.
		Engine.NewScene();
		GameObject unit = new GameObject("Player");
		Player player = unit.AddComponent<Player>();
		UnitAttributes attr = player.GetComponent<UnitAttributes>();
		// Health starts at 100 within 0 to 100, and move speed starts at 2 within 0 to 10.
		attr.numbers = new List<AttrNumber> {
			new AttrNumber { type = AttrNumberType.HEALTH, baseValue = 100, floorLimit = 0, roofLimit = 100 },
			new AttrNumber { type = AttrNumberType.MOVESPEED, baseValue = 2, floorLimit = 0, roofLimit = 10 },
		};
		attr.booleans = new List<AttrBoolean> { new AttrBoolean { type = AttrBoolType.STUN, baseValue = false } };
		player.GetComponent<StatusEffectsManager>().statusEffects = new List<StatusEffect>();

		// The HP object is not a child of the unit; owner and attr are set by hand.
		UnitHP hp = new GameObject("HP").AddComponent<UnitHP>();
		hp.owner = unit.transform;
		hp.attr = attr;

		// Both status effects and their parts are created under this object in order, which the
		// tests expect to be their numbering order, 1 to 6.
		GameObject effects = new GameObject("Effects");
		effects.AddComponent<SendIDToChildrenEffects>();
		player.se = Status(effects, "Haste", 3, 0);
		player.se.stackable = true;
		// Listed in this order, the sum and the product give (2 + 1) × 2 = 6, as the tests expect.
		Number(player.se, "Haste +1", EffectNumberType.SUM, 1, AttrNumberType.MOVESPEED, ApplyMode.ENTRY);
		Number(player.se, "Haste x2", EffectNumberType.MULTIPLY, 2, AttrNumberType.MOVESPEED, ApplyMode.ENTRY);
		player.se2 = Status(effects, "Poison", 2, 3);
		Number(player.se2, "Poison -10", EffectNumberType.SUM, -10, AttrNumberType.HEALTH, ApplyMode.TICK, true);
		EffectBoolean stun = new GameObject("Poison stun", player.se2.gameObject).AddComponent<EffectBoolean>();
		stun.targetAttr = AttrBoolType.STUN;
		stun.value = true;
		stun.mode = ApplyMode.ENTRY;
		player.se2.effects.Add(stun);
		return (player, hp);
	}

	public static StatusEffect Status (GameObject parent, string name, float duration, int totalTicks) {
		StatusEffect se = new GameObject(name, parent).AddComponent<StatusEffect>();
		se.duration = duration;
		se.totalTicks = totalTicks;
		se.effects = new List<Effect>();
		return se;
	}

	public static void Number (StatusEffect se, string name, EffectNumberType type, double value, AttrNumberType targetAttr, ApplyMode mode, bool permanent = false) {
		EffectNumber effect = new GameObject(name, se.gameObject).AddComponent<EffectNumber>();
		effect.type = type;
		effect.value = value;
		effect.targetAttr = targetAttr;
		effect.mode = mode;
		effect.permanent = permanent;
		se.effects.Add(effect);
	}
}
