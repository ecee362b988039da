/*
 * Checks by reflection that the loaded SharedStorage types expose the members the bridge relies
 * on. These are a const ApiVersion of 1, a static IsOperational bool, TryGetSnapshot and
 * IsCurrentZoneEligible with fixed signatures, and typed public getters on the snapshot and
 * container. Checks run in a fixed order, and the first mismatch sets failureReason and returns
 * false, so the reason names only one problem. Types are compared by exact equality, so a subtype
 * or a compatible interface does not pass.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace GK2.ZombieLogistics
{
    // Structural check of the SharedStorage API shape that the rest of the plugin
    // compiles against. The loaded SharedStorage build can differ from the reference
    // copy, so its declared shape must be revalidated before any SharedStorage code runs.
    internal static class SharedStorageApiShape
    {
        internal static bool Validate(Type apiType, Type snapshotType, Type containerType,
            Type worldZoneType, Type wgoDataType, Type inventoryType, out string failureReason)
        {
            failureReason = null;
            // Any null type ends the check at once, before a reflection call could dereference it.
            if (apiType == null || snapshotType == null || containerType == null
                || worldZoneType == null || wgoDataType == null || inventoryType == null)
            {
                failureReason = "one or more required API types are missing";
                return false;
            }

            FieldInfo apiVersion = apiType.GetField("ApiVersion",
                BindingFlags.Public | BindingFlags.Static);
            // IsLiteral is true only for const fields, so a static readonly int of the same name
            // fails here.
            if (apiVersion == null || apiVersion.FieldType != typeof(int) || !apiVersion.IsLiteral)
            {
                failureReason = "ApiVersion must be a public const int";
                return false;
            }
            // GetRawConstantValue reads the value stored in the loaded assembly, not the one this
            // plugin compiled against. For example, a const of 2 fails.
            object rawConstantValue = apiVersion.GetRawConstantValue();
            if (!(rawConstantValue is int) || (int)rawConstantValue != 1)
            {
                failureReason = "ApiVersion must be 1";
                return false;
            }

            if (!IsReadableProperty(apiType.GetProperty("IsOperational",
                    BindingFlags.Public | BindingFlags.Static), typeof(bool)))
            {
                failureReason = "IsOperational must be a public static bool property";
                return false;
            }

            // A by-ref parameter type in the lookup matches both ref and out parameters. The IsOut
            // test further down is what rules out a ref parameter.
            MethodInfo tryGetSnapshot = apiType.GetMethod("TryGetSnapshot",
                BindingFlags.Public | BindingFlags.Static, null,
                new[] { worldZoneType, snapshotType.MakeByRefType() }, null);
            if (tryGetSnapshot == null || !tryGetSnapshot.IsStatic || !tryGetSnapshot.IsPublic)
            {
                failureReason = "TryGetSnapshot has the wrong signature";
                return false;
            }
            if (tryGetSnapshot.ReturnType != typeof(bool))
            {
                failureReason = "TryGetSnapshot must return bool";
                return false;
            }
            ParameterInfo[] snapshotParameters = tryGetSnapshot.GetParameters();
            // Rechecks both parameters one by one and requires the second to be out.
            if (snapshotParameters.Length != 2
                || snapshotParameters[0].ParameterType != worldZoneType
                || snapshotParameters[1].ParameterType != snapshotType.MakeByRefType()
                || !snapshotParameters[1].IsOut)
            {
                failureReason = "TryGetSnapshot must accept (WorldZoneData, out StorageSnapshot)";
                return false;
            }

            MethodInfo isCurrentZoneEligible = apiType.GetMethod("IsCurrentZoneEligible",
                BindingFlags.Public | BindingFlags.Static, null,
                new[] { worldZoneType }, null);
            if (isCurrentZoneEligible == null || !isCurrentZoneEligible.IsStatic
                || !isCurrentZoneEligible.IsPublic || isCurrentZoneEligible.ReturnType != typeof(bool))
            {
                failureReason = "IsCurrentZoneEligible must be public static bool(WorldZoneData)";
                return false;
            }

            // Built from the supplied container type, so both snapshot lists must be IReadOnlyList
            // of exactly that type.
            Type readOnlyList = typeof(IReadOnlyList<>).MakeGenericType(containerType);
            if (!HasPublicGetter(snapshotType, "LocalContainers", readOnlyList))
            {
                failureReason = "StorageSnapshot.LocalContainers has the wrong type";
                return false;
            }
            if (!HasPublicGetter(snapshotType, "OtherZoneContainers", readOnlyList))
            {
                failureReason = "StorageSnapshot.OtherZoneContainers has the wrong type";
                return false;
            }
            // The container getters must match the WgoData, Inventory and WorldZoneData types
            // passed in, which GameInventorySource reads through compiled references.
            if (!HasPublicGetter(containerType, "WgoData", wgoDataType))
            {
                failureReason = "SharedContainer.WgoData has the wrong type";
                return false;
            }
            if (!HasPublicGetter(containerType, "Inventory", inventoryType))
            {
                failureReason = "SharedContainer.Inventory has the wrong type";
                return false;
            }
            if (!HasPublicGetter(containerType, "Zone", worldZoneType))
            {
                failureReason = "SharedContainer.Zone has the wrong type";
                return false;
            }
            if (!HasPublicGetter(containerType, "IsCurrentZone", typeof(bool)))
            {
                failureReason = "SharedContainer.IsCurrentZone has the wrong type";
                return false;
            }
            return true;
        }

        /// <summary>
        /// GetGetMethod(false) returns only a public getter, so a property with a private or
        /// missing getter fails even when its type matches.
        /// </summary>
        private static bool IsReadableProperty(PropertyInfo property, Type expectedType)
        {
            return property != null
                && property.PropertyType == expectedType
                && property.GetGetMethod(false) != null;
        }

        /// <summary>
        /// Looks only at public instance properties; a static property of the same name is not
        /// found.
        /// </summary>
        private static bool HasPublicGetter(Type type, string propertyName, Type expectedType)
        {
            return IsReadableProperty(type.GetProperty(propertyName,
                BindingFlags.Public | BindingFlags.Instance), expectedType);
        }
    }
}
