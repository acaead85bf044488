/*
 * Reflection helpers for generating TypeScript: camel-casing names, mapping a parameter type to a
 * TypeScript type name, formatting a method's parameter list and listing a type's own public
 * instance methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalsaRo.ServiceLib.RPC.CodeGeneration.TypeScript
{
    public static class TypeScriptUtilities
    {
        /// <summary>
        /// "BoxCommentShow" -> "boxCommentShow" (every caller passes false: only the first letter is lowered).
        /// </summary>
        public static string ToCamelCase(string name, bool lowerLeadingAcronym)
        {
            // An empty name throws from Substring, and an acronym keeps its remaining capitals:
            // "URLPath" becomes "uRLPath".
            return name.Substring(0, 1).ToLowerInvariant() + name.Substring(1);
        }

        internal static string ToTypeScriptType(Type type)
        {
            // Unwraps Nullable, so int? maps like int, to "number".
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(void))
                return "void";
            if (type == typeof(string))
                return "string";
            if (type == typeof(bool))
                return "boolean";
            // IsPrimitive also covers char, IntPtr and UIntPtr, so they map to "number". DateTime,
            // enums and classes fall through to "any".
            if (type.IsPrimitive || type == typeof(decimal))
                return "number";
            return "any";
        }

        internal static string Parameters(System.Reflection.MethodInfo method)
        {
            return string.Join(", ", method.GetParameters().Select(p => $"{p.Name}: {ToTypeScriptType(p.ParameterType)}"));
        }

        internal static IEnumerable<System.Reflection.MethodInfo> PublicMethods(Type type)
        {
            // DeclaredOnly skips inherited methods, and IsSpecialName drops property accessors and
            // operators. Ordering by metadata token keeps the order in which the methods appear in
            // metadata.
            return type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly)
                .Where(m => !m.IsSpecialName).OrderBy(m => m.MetadataToken);
        }
    }
}
