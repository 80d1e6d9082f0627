/*
 * Prefixes on TaskQueue.Enqueue and Insert report the queue's owner to CarryCore.NoteForeignOrder,
 * unless CarryOrders is currently issuing for that agent. Errors are logged and never propagate
 * into the game's queue.
 */
using System;
using HarmonyLib;
using Ascent.AI;
using Ascent.Entities;

namespace RenriMex.NativeKit;

// Any order written onto a carrier's queue that did not come through
// CarryOrders.Give marks the carry as overridden.
[GamePatch(typeof(TaskQueue), "Enqueue")]
internal static class CarryWatch_Enqueue
{
	static void Prefix(Task task, bool clearPrevious, Agent ___owner)
	{
		try
		{
			// An Enqueue without clearPrevious is ignored, while every Insert is reported.
			if (!clearPrevious || task == null || ___owner == null) return;
			if (CarryOrders.IsIssuing(___owner)) return; // ours
			CarryCore.NoteForeignOrder(___owner, task);
		}
		catch (Exception ex) { CarryCore.Log("[orders] enqueue watch failed: " + ex.Message); }
	}
}

[GamePatch(typeof(TaskQueue), "Insert")]
internal static class CarryWatch_Insert
{
	static void Prefix(Task task, Agent ___owner)
	{
		try
		{
			if (task == null || ___owner == null) return;
			if (CarryOrders.IsIssuing(___owner)) return;
			CarryCore.NoteForeignOrder(___owner, task);
		}
		catch (Exception ex) { CarryCore.Log("[orders] insert watch failed: " + ex.Message); }
	}
}
