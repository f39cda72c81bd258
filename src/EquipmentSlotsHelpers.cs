/*
 * Reaches non-public members of the game's Humanoid, Character and Inventory types, and of the
 * object held in m_seman, through reflection. This lets callers read or write equipment fields,
 * add and remove status effects, query set effects, drain durability and signal inventory changes.
 * Each lookup is repeated on every call and nothing is cached. When a field or method is not
 * found, readers return null, false or an empty set and actions do nothing, so callers must accept
 * silent no-ops. EquipmentState wraps the game's equipment setup the same way.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CyviLio
{
    internal static class ValheimAccess
    {
        /// <summary>
        /// Reads any instance field of Humanoid by name, such as "m_shoulderItem". A missing field,
        /// or a value that is not an ItemData, gives null, the same result as an empty slot.
        /// </summary>
        internal static ItemDrop.ItemData GetEquipmentItem(
            Humanoid humanoid,
            string fieldName
        )
        {
            if (humanoid == null)
            {
                return null;
            }

            FieldInfo field = typeof(Humanoid).GetField(
                fieldName,
                BindingFlags.Instance |
                BindingFlags.NonPublic |
                BindingFlags.Public
            );

            if (field == null)
            {
                return null;
            }

            return field.GetValue(humanoid)
                as ItemDrop.ItemData;
        }

        /// <summary>
        /// Writes only when the named field exists and its declared type is ItemData or derives
        /// from it; otherwise the call is silently dropped.
        /// </summary>
        internal static void SetEquipmentItem(
            Humanoid humanoid,
            string fieldName,
            ItemDrop.ItemData item
        )
        {
            if (humanoid == null)
            {
                return;
            }

            FieldInfo field = typeof(Humanoid).GetField(
                fieldName,
                BindingFlags.Instance |
                BindingFlags.NonPublic |
                BindingFlags.Public
            );

            if (field != null &&
                typeof(ItemDrop.ItemData).IsAssignableFrom(
                    field.FieldType
                ))
            {
                field.SetValue(humanoid, item);
            }
        }

        /// <summary>
        /// When the field is found, the returned set is the humanoid's own object, so changes to it
        /// affect the humanoid. The fallback empty sets are new on every call and are not connected
        /// to anything.
        /// </summary>
        internal static HashSet<StatusEffect>
        GetEquipmentStatusEffects(Humanoid humanoid)
        {
            if (humanoid == null)
            {
                return new HashSet<StatusEffect>();
            }

            FieldInfo field = typeof(Humanoid).GetField(
                "m_equipmentStatusEffects",
                BindingFlags.Instance |
                BindingFlags.NonPublic |
                BindingFlags.Public
            );

            return field != null
                ? field.GetValue(humanoid)
                    as HashSet<StatusEffect>
                  ?? new HashSet<StatusEffect>()
                : new HashSet<StatusEffect>();
        }

        /// <summary>
        /// The field is looked up on Character and read from the humanoid, which works because
        /// Humanoid derives from Character in the game.
        /// </summary>
        private static object GetSEMan(
            Humanoid humanoid
        )
        {
            if (humanoid == null)
            {
                return null;
            }

            FieldInfo field = typeof(Character).GetField(
                "m_seman",
                BindingFlags.Instance |
                BindingFlags.NonPublic |
                BindingFlags.Public
            );

            return field != null
                ? field.GetValue(humanoid)
                : null;
        }

        /// <summary>
        /// Tries three signatures in a fixed order and invokes only the first match: a
        /// five-parameter AddStatusEffect ending in a short, then the four-parameter
        /// AddStatusEffect, then Internal_AddStatusEffect keyed by the effect's name hash. Each
        /// call gets false, 0 and 0f for the shared trailing parameters. If none matches, the
        /// effect is not added and nothing reports it.
        /// </summary>
        internal static void AddStatusEffect(
            Humanoid humanoid,
            StatusEffect effect
        )
        {
            if (humanoid == null || effect == null)
            {
                return;
            }

            object seman = GetSEMan(humanoid);
            if (seman == null)
            {
                return;
            }

            MethodInfo[] methods = seman.GetType().GetMethods(
                BindingFlags.Instance |
                BindingFlags.NonPublic |
                BindingFlags.Public
            );

            foreach (MethodInfo method in methods)
            {
                if (method.Name !=
                    "AddStatusEffect")
                {
                    continue;
                }

                ParameterInfo[] parameters =
                    method.GetParameters();

                if (parameters.Length == 5 &&
                    parameters[0].ParameterType == typeof(StatusEffect) &&
                    parameters[1].ParameterType == typeof(bool) &&
                    parameters[2].ParameterType == typeof(int) &&
                    parameters[3].ParameterType == typeof(float) &&
                    parameters[4].ParameterType == typeof(short))
                {
                    method.Invoke(
                        seman,
                        new object[]
                        {
                            effect,
                            false,
                            0,
                            0f,
                            (short)-1
                        }
                    );

                    return;
                }
            }

            // Reached only when no five-parameter overload matched.
            foreach (MethodInfo method in methods)
            {
                if (method.Name !=
                    "AddStatusEffect")
                {
                    continue;
                }

                ParameterInfo[] parameters =
                    method.GetParameters();

                if (parameters.Length == 4 &&
                    parameters[0].ParameterType == typeof(StatusEffect) &&
                    parameters[1].ParameterType == typeof(bool) &&
                    parameters[2].ParameterType == typeof(int) &&
                    parameters[3].ParameterType == typeof(float))
                {
                    method.Invoke(
                        seman,
                        new object[]
                        {
                            effect,
                            false,
                            0,
                            0f
                        }
                    );

                    return;
                }
            }

            // The last fallback identifies the effect by its name hash instead of by the object.
            int hash = effect.NameHash();

            foreach (MethodInfo method in methods)
            {
                if (method.Name !=
                    "Internal_AddStatusEffect")
                {
                    continue;
                }

                ParameterInfo[] parameters =
                    method.GetParameters();

                if (parameters.Length == 4 &&
                    parameters[0].ParameterType == typeof(int) &&
                    parameters[1].ParameterType == typeof(bool) &&
                    parameters[2].ParameterType == typeof(int) &&
                    parameters[3].ParameterType == typeof(float))
                {
                    method.Invoke(
                        seman,
                        new object[]
                        {
                            hash,
                            false,
                            0,
                            0f
                        }
                    );

                    return;
                }
            }
        }

        /// <summary>
        /// Removes the effect by its name hash through the RemoveStatusEffect(int, bool) overload,
        /// passing false. Other overloads are ignored, and when nothing matches, the call does
        /// nothing.
        /// </summary>
        internal static void RemoveStatusEffect(
            Humanoid humanoid,
            StatusEffect effect
        )
        {
            if (humanoid == null ||
                effect == null)
            {
                return;
            }

            object seman =
                GetSEMan(humanoid);

            if (seman == null)
            {
                return;
            }

            int hash =
                effect.NameHash();

            MethodInfo[] methods =
                seman.GetType().GetMethods(
                    BindingFlags.Instance |
                    BindingFlags.NonPublic |
                    BindingFlags.Public
                );

            foreach (MethodInfo method in methods)
            {
                if (method.Name !=
                    "RemoveStatusEffect")
                {
                    continue;
                }

                ParameterInfo[] parameters =
                    method.GetParameters();

                if (parameters.Length == 2 &&
                    parameters[0].ParameterType ==
                        typeof(int) &&
                    parameters[1].ParameterType ==
                        typeof(bool))
                {
                    method.Invoke(
                        seman,
                        new object[]
                        {
                            hash,
                            false
                        }
                    );

                    return;
                }
            }
        }

        /// <summary>
        /// Returns true only when a HaveSetEffect(ItemData) method returning bool is found and the
        /// call itself returns true; failing to find the method reads as false.
        /// </summary>
        internal static bool HaveSetEffect(
            Humanoid humanoid,
            ItemDrop.ItemData item
        )
        {
            if (humanoid == null || item == null)
            {
                return false;
            }

            MethodInfo method =
                typeof(Humanoid).GetMethods(
                    BindingFlags.Instance |
                    BindingFlags.NonPublic |
                    BindingFlags.Public
                ).FirstOrDefault(m =>
                    m.Name ==
                    "HaveSetEffect" &&
                    m.GetParameters().Length ==
                        1 &&
                    m.GetParameters()[0]
                        .ParameterType ==
                        typeof(
                            ItemDrop.ItemData
                        ) &&
                    m.ReturnType ==
                        typeof(bool)
                );

            // The is-pattern also turns a null or non-bool result into false.
            return method != null &&
                method.Invoke(
                    humanoid,
                    new object[] { item }
                )
                is bool value &&
                value;
        }

        /// <summary>
        /// Looks up the game's (ItemData, float) durability method by its member name as written
        /// and invokes it with dt; if the method is not found, nothing drains.
        /// </summary>
        internal static void DrainEquippedItemDurability(
            Humanoid humanoid,
            ItemDrop.ItemData item,
            float dt
        )
        {
            if (humanoid == null || item == null)
            {
                return;
            }

            MethodInfo method =
                typeof(Humanoid).GetMethods(
                    BindingFlags.Instance |
                    BindingFlags.NonPublic |
                    BindingFlags.Public
                ).FirstOrDefault(m =>
                    m.Name ==
                    "DrainEquipedItemDurability" &&
                    m.GetParameters().Length ==
                        2 &&
                    m.GetParameters()[0]
                        .ParameterType ==
                        typeof(
                            ItemDrop.ItemData
                        ) &&
                    m.GetParameters()[1]
                        .ParameterType ==
                        typeof(float)
                );

            method?.Invoke(
                humanoid,
                new object[] { item, dt }
            );
        }

        /// <summary>
        /// Signals a change to the player's inventory through a Changed overload that takes no
        /// parameters, one bool, or two bools; every bool argument is false. Without an inventory
        /// or a matching overload, nothing happens.
        /// </summary>
        internal static void InventoryChanged(
            Player player
        )
        {
            if (player == null)
            {
                return;
            }

            Inventory inventory =
                PlayerInventoryAccess.Get(player);

            if (inventory == null)
            {
                return;
            }

            // GetMethods does not promise any order, so when several overloads qualify, which one
            // is picked is not fixed.
            MethodInfo method =
                typeof(Inventory).GetMethods(
                    BindingFlags.Instance |
                    BindingFlags.NonPublic |
                    BindingFlags.Public
                ).FirstOrDefault(m =>
                    m.Name == "Changed" &&
                    (
                        m.GetParameters().Length ==
                            0 ||
                        (
                            m.GetParameters().Length ==
                                1 &&
                            m.GetParameters()[0]
                                .ParameterType ==
                                typeof(bool)
                        ) ||
                        (
                            m.GetParameters().Length ==
                                2 &&
                            m.GetParameters()[0]
                                .ParameterType ==
                                typeof(bool) &&
                            m.GetParameters()[1]
                                .ParameterType ==
                                typeof(bool)
                        )
                    )
                );

            if (method == null)
            {
                return;
            }

            ParameterInfo[] parameters =
                method.GetParameters();

            // Arguments are built from the chosen overload's parameter count, so Invoke always
            // receives the arity that method expects.
            if (parameters.Length == 2)
            {
                method.Invoke(
                    inventory,
                    new object[] { false, false }
                );
            }
            else if (parameters.Length == 1)
            {
                method.Invoke(
                    inventory,
                    new object[] { false }
                );
            }
            else
            {
                method.Invoke(
                    inventory,
                    null
                );
            }
        }
    }

    /// <summary>
    /// Rebuilds the player's equipment state by invoking Humanoid's SetupEquipment with no
    /// arguments. AccessTools resolves the method even when it is non-public, and if it is not
    /// found, Refresh does nothing.
    /// </summary>
    internal static class EquipmentState
    {
        internal static void Refresh(
            Player player
        )
        {
            if (player == null)
            {
                return;
            }

            MethodInfo method =
                AccessTools.Method(
                    typeof(Humanoid),
                    "SetupEquipment"
                );

            method?.Invoke(player, null);
        }
    }
}
