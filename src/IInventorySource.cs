/*
 * Describes an item container with an id, zone and distance, whose items callers can count, remove
 * by id and put back.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GK2.ZombieLogistics
{
    internal interface IInventorySource
    {
        string ContainerId { get; }
        string ZoneId { get; }
        bool IsCurrentZone { get; }
        float Distance { get; }
        int GetCount(string itemId);
        RemoveItemsResult RemoveItems(string itemId, int count);
        /// <summary>
        /// Unlike Restore, this takes a list of item objects rather than an item id and count.
        /// </summary>
        RestoreItemsResult RestoreItems(List<Item> items);
        int Remove(string itemId, int count);
        void Restore(string itemId, int count);
    }
}
