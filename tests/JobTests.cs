/*
 * Checks the status-effect scripts on the scene Program.Build makes, which the constructor
 * rebuilds for every test because Build starts a new scene. Each test plays 0.1 s frames with keys
 * held, where "t" and "y" receive Haste and Poison and "a" and "d" move. It then asserts on
 * attributes, positions and the manager's list of effects, sometimes after changing the built
 * effects or calling effect methods directly.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class JobTests {
	readonly Player player;
	readonly UnitHP hp;
	readonly UnitAttributes attr;
	readonly StatusEffectsManager manager;

	public JobTests () {
		(player, hp) = Program.Build();
		attr = hp.attr;
		manager = player.GetComponent<StatusEffectsManager>();
	}

	/// <summary>
	/// The keys are held in every frame, so GetKeyDown is true only in the first and Play(3, "t")
	/// receives once.
	/// </summary>
	void Play (int frames, params string[] keys) {
		for(int i = 0; i < frames; i++) Engine.PlayFrame(0.1f, keys);
	}

	[Fact]
	public void MovesBySpeedWithTheBarAbove () {
		// Speed 2 at 0.1 s moves 0.2 a frame: two frames right give 0.4, one frame left gives 0.2,
		// and the bar follows x at 1.5 above.
		Play(2, "d");
		Assert.Equal(0.4, player.transform.position.x, 3);
		Play(1, "a");
		Assert.Equal(0.2, player.transform.position.x, 3);
		Assert.Equal(0.2, hp.transform.position.x, 3);
		Assert.Equal(1.5, hp.transform.position.y, 3);
	}

	[Fact]
	public void AttributesStartFromBase () {
		Play(1);
		Assert.Equal(100, attr.health);
		Assert.Equal(2, attr.moveSpeed);
	}

	[Fact]
	public void HasteSumsBeforeMultiplying () {
		Play(1, "t");
		Assert.Equal(6, attr.moveSpeed);
		Play(1, "d");
		Assert.Equal(0.6, player.transform.position.x, 3);
	}

	[Fact]
	public void HasteLeavesAfterThreeSeconds () {
		Play(1, "t");
		Play(30);
		Assert.Equal(6, attr.moveSpeed);
		Play(2);
		Assert.Equal(2, attr.moveSpeed);
		Assert.Empty(manager.statusEffects);
	}

	[Fact]
	public void PoisonTicksPermanentlyAndIsRemovedOnceUnlocked () {
		// Poison deals its first -10 on receipt and the next two ten frames apart, 100 → 90 → 80 →
		// 70; after its removal health stays at 70 because the loss is permanent.
		Play(1, "y");
		Assert.Equal(90, attr.health);
		Play(10);
		Assert.Equal(80, attr.health);
		Play(10);
		Assert.Equal(70, attr.health);
		Assert.Single(manager.statusEffects);
		Play(1);
		Assert.Empty(manager.statusEffects);
		Play(10);
		Assert.Equal(70, attr.health);
	}

	[Fact]
	public void ReceivingAgainRestartsTheDuration () {
		player.se.stackable = false;
		Play(1, "t");
		Play(10);
		Play(1, "t");
		Play(25);
		Assert.Equal(6, attr.moveSpeed);
		Play(10);
		Assert.Equal(2, attr.moveSpeed);
	}

	[Fact]
	public void IndependentEffectIsAddedAgain () {
		player.se.stackable = false;
		player.se.independent = true;
		Play(1, "t");
		Play(1);
		Play(1, "t");
		Assert.Equal(2, manager.statusEffects.Count);
	}

	[Fact]
	public void ExpiringCopyLeavesTheEarlierOneRunning () {
		player.se.stackable = false;
		player.se.independent = true;
		// The copy sits under another parent, lasts 1 s and shares Haste's ID; after 1.2 s it has
		// expired and only the first Haste remains.
		StatusEffect copy = Program.Status(new GameObject("Other"), "Haste copy", 1, 0);
		Play(1, "t");
		copy.setID(player.se.getID());
		manager.OnStatusEffectReceive(copy);
		Play(12);
		Assert.Same(player.se, Assert.Single(manager.statusEffects));
	}

	[Fact]
	public void EntryEffectsHoldThroughAnotherEffectsTicksAndLeave () {
		Play(1, "t");
		Play(1, "y");
		Assert.Equal(6, attr.moveSpeed);
		Play(22);
		Assert.Single(manager.statusEffects);
		Assert.Equal(6, attr.moveSpeed);
	}

	[Fact]
	public void EffectsAreNumberedInChildOrder () {
		Play(1, "t");
		Play(1, "y");
		Effect[] inOrder = { player.se, player.se.effects[0], player.se.effects[1], player.se2, player.se2.effects[0], player.se2.effects[1] };
		Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, inOrder.Select(effect => effect.getID()));
		Assert.Equal(2, manager.statusEffects.Count);
	}

	[Fact]
	public void InstantEffectLeavesAtOnce () {
		player.se.instant = true;
		Play(1, "t");
		Assert.Empty(manager.statusEffects);
		Assert.Equal(2, attr.moveSpeed);
	}

	[Fact]
	public void PurgeSkipsTheLeaveEffectsThatExpireApplies () {
		// This adds a permanent LEAVE cost of -10 health: Purge removes Haste without it, while
		// Expire applies it, 100 → 90.
		Program.Number(player.se, "Haste cost", EffectNumberType.SUM, -10, AttrNumberType.HEALTH, ApplyMode.LEAVE, true);
		Play(1, "t");
		player.se.Purge();
		Assert.Empty(manager.statusEffects);
		Assert.Equal(100, attr.health);
		Play(1, "t");
		player.se.Expire();
		Assert.Equal(90, attr.health);
	}

	[Fact]
	public void TickMultiplierCompounds () {
		player.se.effects.Clear();
		Program.Number(player.se, "Rage", EffectNumberType.MULTIPLY, 1.1, AttrNumberType.MOVESPEED, ApplyMode.TICK);
		player.se.totalTicks = 3;
		Play(1, "t");
		// Each tick multiplies again: 2 × 1.1 = 2.2 on entry, then 2.42 and 2.662.
		Assert.Equal(2.2, attr.moveSpeed, 6);
		player.se.Tick();
		Assert.Equal(2.42, attr.moveSpeed, 6);
		player.se.Tick();
		Assert.Equal(2.662, attr.moveSpeed, 6);
	}

	[Fact]
	public void EffectOnAMissingAttributeChangesNothing () {
		attr.numbers.RemoveAt(0);
		Play(1, "y");
		Play(25);
		Assert.Equal(0, attr.health);
		Assert.Equal(2, attr.moveSpeed);
	}

	[Fact]
	public void LimitsHoldForNaNAndPermanentChanges () {
		((EffectNumber)player.se.effects[1]).value = double.NaN;
		// A NaN multiplier is expected to leave speed at its roof of 10; then two permanent -10
		// ticks from a base of 15 give 5 and -5, which the floor holds at 0 in both health and its
		// base.
		Play(1, "t");
		Assert.Equal(10, attr.moveSpeed);
		attr.numbers[0].baseValue = 15;
		Play(1, "y");
		Play(10);
		Assert.Equal(0, attr.health);
		Assert.Equal(0, attr.numbers[0].baseValue);
	}

	[Fact]
	public void PoisonStunsUntilItLeaves () {
		Play(1, "y");
		Assert.True(attr.stun);
		Play(1, "d");
		Play(1);
		Play(1, "t");
		Assert.Equal(0, player.transform.position.x);
		Assert.Single(manager.statusEffects);
		Play(19);
		Assert.False(attr.stun);
		Play(1, "d");
		Assert.Equal(0.2, player.transform.position.x, 3);
	}

	[Fact]
	public void FalseEffectClearsATrueFlagWhileItHolds () {
		attr.booleans[0].baseValue = true;
		((EffectBoolean)player.se2.effects[1]).value = false;
		Play(1);
		Assert.True(attr.stun);
		player.Tests2();
		Assert.False(attr.stun);
		Play(22);
		Assert.True(attr.stun);
	}

	[Fact]
	public void StacksAddUpAndRestartTheDuration () {
		Play(1, "t");
		Play(10);
		Play(1, "t");
		// The second stack is expected at 10, the move-speed roof, and it restarts the duration,
		// so speed holds at frame 37 and Haste is gone by frame 47; receiving Haste anew starts
		// again from one stack, 6.
		Assert.Equal(10, attr.moveSpeed);
		Play(25);
		Assert.Equal(10, attr.moveSpeed);
		Play(10);
		Assert.Empty(manager.statusEffects);
		Play(1, "t");
		Assert.Equal(6, attr.moveSpeed);
	}

	[Fact]
	public void PopTakesOffOneStackAndTheLastRemoves () {
		Play(1, "t");
		Play(1);
		Play(1, "t");
		// Each Pop takes off one stack; popping the last removes Haste and restores the base speed
		// of 2.
		player.se.Pop();
		Assert.Equal(6, attr.moveSpeed);
		player.se.Pop();
		Assert.Empty(manager.statusEffects);
		Assert.Equal(2, attr.moveSpeed);
	}
}
