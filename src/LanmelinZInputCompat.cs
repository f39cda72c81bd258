/*
 * Reads the controller's right stick through ZInput by reflection, so it works with whichever
 * stick methods the loaded game build exposes. The first read from either getter runs Resolve
 * once, which caches a float GetJoyRightStickY method (the parameterless one if there is one,
 * otherwise one that takes a bool) and a parameterless Vector2 GetJoyRightStick method.
 * GetRightStickY tries the float method first and then the vector's y. GetRightStickX tries the
 * vector's x and then scans for a float GetJoyRightStickX. Both getters return 0 when nothing
 * matches or any call throws.
 */
using System.Reflection;
using UnityEngine;

namespace CyviLio
{
    internal static class LanmelinZInputCompat
    {
        /// <summary>
        /// The GetJoyRightStickY overload picked by Resolve; it stays null when no float overload
        /// with zero or one bool parameter exists.
        /// </summary>
        private static MethodInfo CachedMethod;
        /// <summary>
        /// True when CachedMethod takes a single bool, which is always passed as false.
        /// </summary>
        private static bool CachedTakesBool;
        private static MethodInfo CachedVectorMethod;
        /// <summary>
        /// Set at the very start of Resolve, so a resolution that throws is not retried and later
        /// reads use whatever was cached before the throw.
        /// </summary>
        private static bool Initialized;

        internal static float GetRightStickY()
        {
            try
            {
                if (!Initialized)
                {
                    Resolve();
                }

                if (CachedMethod != null)
                {
                    object value = CachedTakesBool
                        ? CachedMethod.Invoke(null, new object[] { false })
                        : CachedMethod.Invoke(null, null);
                    if (value is float)
                    {
                        return (float)value;
                    }
                }

                // Reached when there is no float method or it returned a non-float, so the
                // vertical component of the vector stick is used instead.
                if (CachedVectorMethod != null)
                {
                    object value = CachedVectorMethod.Invoke(null, null);
                    if (value is Vector2)
                    {
                        return ((Vector2)value).y;
                    }
                }
            }
            catch
            {
            }

            // Zero, a centred stick, covers every failure, including exceptions thrown by the
            // invoked game method.
            return 0f;
        }

        internal static float GetRightStickX()
        {
            try
            {
                if (!Initialized)
                {
                    Resolve();
                }

                // Prefer the common ZInput API (Vector2 GetJoyRightStick).
                if (CachedVectorMethod != null)
                {
                    object value = CachedVectorMethod.Invoke(null, null);
                    if (value is Vector2)
                    {
                        Vector2 v = (Vector2)value;
                        return v.x;
                    }
                }

                // Fall back to a GetJoyRightStickX variant if the stock build ever exposes one.
                MethodInfo[] methods = typeof(ZInput).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                // This scan is not cached, so it runs on every call that finds no vector method.
                foreach (MethodInfo method in methods)
                {
                    if (method.Name != "GetJoyRightStickX" || method.ReturnType != typeof(float))
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length == 0)
                    {
                        object value = method.Invoke(null, null);
                        if (value is float)
                        {
                            return (float)value;
                        }
                    }
                    else if (parameters.Length == 1 && parameters[0].ParameterType == typeof(bool))
                    {
                        // A bool overload is called with false, the same as in GetRightStickY.
                        object value = method.Invoke(null, new object[] { false });
                        if (value is float)
                        {
                            return (float)value;
                        }
                    }
                }
            }
            catch
            {
            }

            return 0f;
        }

        private static void Resolve()
        {
            Initialized = true;
            CachedMethod = null;
            CachedTakesBool = false;
            CachedVectorMethod = null;

            MethodInfo[] methods = typeof(ZInput).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

            // The first pass looks only for a parameterless float overload. If one is found,
            // the bool pass below is skipped, but the vector method is still looked up.
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                if (method.Name != "GetJoyRightStickY" || method.ReturnType != typeof(float))
                {
                    continue;
                }

                if (method.GetParameters().Length == 0)
                {
                    CachedMethod = method;
                    break;
                }
            }

            // The second pass runs only when no parameterless overload exists, and it accepts a
            // single bool parameter.
            for (int i = 0; CachedMethod == null && i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                if (method.Name != "GetJoyRightStickY" || method.ReturnType != typeof(float))
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 1 && parameters[0].ParameterType == typeof(bool))
                {
                    CachedMethod = method;
                    CachedTakesBool = true;
                    break;
                }
            }

            // Vector2 GetJoyRightStick()
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                if (method.Name != "GetJoyRightStick" || method.ReturnType != typeof(Vector2))
                {
                    continue;
                }

                if (method.GetParameters().Length == 0)
                {
                    CachedVectorMethod = method;
                    return;
                }
            }
        }
    }
}
