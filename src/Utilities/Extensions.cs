/*
 * Extension helpers for getting a vector's signed angle, removing linked-list nodes while walking
 * the list, and dropping a batch of a player's active items as debris, with results returned in
 * the same order as the input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using Console = System.Console;

namespace CyreRex.Utilities
{
    public static class Extensions
    {
        public static float GetAngle(this Vector2 vector)
        {
            // The angle is in degrees from straight up, positive counterclockwise and in the range
            // -180 to 180. For example, (1, 0) gives -90.
            float rotation = Vector2.SignedAngle(Vector2.up, vector);
            return rotation;
        }

        public static LinkedListNode<T> RemoveAndGetNextNode<T>(this LinkedList<T> list, LinkedListNode<T> node)
        {
            // Next is read before Remove because a removed node no longer links to its neighbours,
            // which lets a caller keep walking the list after deleting.
            var nextNode = node.Next;
            list.Remove(node);
            return nextNode;
        }

        /// <returns>
        /// Big list of only the drops from each item in "items", in parallel to items (there may be an equal amount of nulls if it cant do anything).
        /// </returns>
        public static List<DebrisObject> DropActiveItems(this PlayerController player, List<PlayerItem> items, float overrideForce = 4.0f, bool isDeathDrop = false)
        {
            // Pre-filling with nulls keeps result[i] aligned with items[i] for items that are
            // skipped.
            List<DebrisObject> result = new List<DebrisObject>(items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                result.Add(null);
            }
            List<PlayerItem> realItems = new List<PlayerItem>(items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                PlayerItem a = items[i];
                bool keepStarting = false;
                // On a death drop, an item whose id matches a starting active item that
                // CanActuallyBeDropped rejects is kept. The Unity bool test skips null or
                // destroyed entries.
                if (isDeathDrop && a)
                {
                    if (player.startingActiveItemIds != null)
                    {
                        for (int j = 0; j < player.startingActiveItemIds.Count; j++)
                        {
                            PlayerItem startingItem = (PickupObjectDatabase.GetById(player.startingActiveItemIds[j]) as PlayerItem);
                            if (startingItem.PickupObjectId == a.PickupObjectId)
                            {
                                if (!startingItem.CanActuallyBeDropped(player))
                                {
                                    Console.WriteLine(string.Format("DropActiveItems(): Not dropping item, is starting: {0}={1}={2}", a.PickupObjectId, a.name, a.DisplayName));
                                    keepStarting = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                if (keepStarting) continue;
                // Only items the player actually holds are removed, and every removal from
                // activeItems happens in this first pass, before any Drop call.
                if (player.activeItems.Contains(a))
                {
                    Console.WriteLine(string.Format("DropActiveItems(): Dropping item: {0}={1}={2}", a.PickupObjectId, a.name, a.DisplayName));
                    player.activeItems.Remove(a);
                    realItems.Add(a);
                }
                else if (a) Console.WriteLine(string.Format("DropActiveItems(): Player isn't holding item: {0}={1}={2}", a.PickupObjectId, a.name, a.DisplayName));
            }
            for (int i = 0; i < items.Count; i++)
            {
                PlayerItem a = items[i];
                if (realItems.Contains(a))
                {
                    // Each held item is dropped with the given force, its original game object is
                    // destroyed, and the debris goes into the matching slot.
                    DebrisObject drop = a.Drop(player, overrideForce);
                    UnityEngine.Object.Destroy(a.gameObject);
                    result[i] = drop;
                }
            }
            return result;
        }
    }
}
