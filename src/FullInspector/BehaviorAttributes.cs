/*
 * Declares marker and metadata attributes for inspector members. They hold only the values given
 * when applied and have no logic of their own.
 */
using System;
using UnityEngine;
namespace FullInspector
{
    /// <summary>
    /// Has no members, so only its presence on a field or property carries meaning.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class InspectorDisabledAttribute : Attribute
    {
    }

    /// <summary>
    /// Assigns the data member to the given category. Categories are a way to group fields that
    /// share a common theme together.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method, AllowMultiple = true)]
    public sealed class InspectorCategoryAttribute : Attribute
    {
        /// <summary>
        /// The attribute allows multiple uses, so a member can carry several categories, one name
        /// per instance.
        /// </summary>
        public string Category;

        public InspectorCategoryAttribute(string category)
        {
            Category = category;
        }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class InspectorRangeAttribute : Attribute
    {
        public float Min, Max;
        /// <summary>
        /// Step stays NaN unless set with a named argument, as in [InspectorRange(0, 10, Step =
        /// 0.5f)].
        /// </summary>
        public float Step = float.NaN;

        public InspectorRangeAttribute(float min, float max)
        {
            Min = min;
            Max = max;
        }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method)]
    public sealed class InspectorTooltipAttribute : Attribute
    {
        public string Tooltip;

        public InspectorTooltipAttribute(string tooltip)
        {
            Tooltip = tooltip;
        }
    }
}
