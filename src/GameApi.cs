/*
 * Calls into the game whose parameter lists vary, by reflecting for a method or constructor that
 * starts with a known parameter shape and filling any remaining parameters with defaults. AddPin
 * resolves its overload on first use and caches it, and DefaultFor is shared with the command
 * registration.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MireNex
{
    // Calls into the game whose signatures differ between game versions.
    public static class GameApi
    {
        // Minimap.AddPin has overloads that differ only in trailing flags, so take the
        // one with the fewest arguments that starts with position, type, name, save and checked.
        private static MethodInfo _addPin;
        /// <summary>
        /// Set together with _addPin, so the reflection lookup runs once and each call only builds
        /// an argument array.
        /// </summary>
        private static ParameterInfo[] _addPinParams;

        public static Minimap.PinData AddPin(Vector3 pos, Minimap.PinType type, string name, bool save, bool isChecked)
        {
            // With no map instance, for example at the main menu, it returns null before any
            // lookup.
            if (Minimap.instance == null) return null;
            if (_addPin == null)
            {
                _addPin = typeof(Minimap).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(m => m.Name == "AddPin" && m.ReturnType == typeof(Minimap.PinData))
                    .Where(m =>
                    {
                        ParameterInfo[] parameters = m.GetParameters();
                        return parameters.Length >= 5
                               && parameters[0].ParameterType == typeof(Vector3)
                               && parameters[1].ParameterType == typeof(Minimap.PinType)
                               && parameters[2].ParameterType == typeof(string)
                               && parameters[3].ParameterType == typeof(bool)
                               && parameters[4].ParameterType == typeof(bool);
                    })
                    .OrderBy(m => m.GetParameters().Length)
                    .FirstOrDefault();
                // Because _addPin stays null on failure, every later call repeats the lookup and
                // throws again.
                if (_addPin == null) throw new MissingMethodException("Minimap.AddPin not found");
                _addPinParams = _addPin.GetParameters();
            }

            var args = new object[_addPinParams.Length];
            args[0] = pos; args[1] = type; args[2] = name; args[3] = save; args[4] = isChecked;
            // Flags after the fifth parameter get DefaultFor values.
            for (int i = 5; i < args.Length; i++) args[i] = DefaultFor(_addPinParams[i]);
            return _addPin.Invoke(Minimap.instance, args) as Minimap.PinData;
        }

        public static object DefaultFor(ParameterInfo p)
        {
            // DBNull means no default was recorded; for example, a bool defaulting to true returns
            // true, an int without a default gets 0, and a string gets null.
            if (p.HasDefaultValue && p.DefaultValue != DBNull.Value && p.DefaultValue != null) return p.DefaultValue;
            return p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null;
        }
    }
}
