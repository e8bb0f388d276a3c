// Stand-in for the FullInspector plug-in: the inspector attributes the game uses that
// src/FullInspector/BehaviorAttributes.cs does not define. They only steer the editor: inert.
using System;

namespace FullInspector
{
    public enum CommentType { Warning }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class InspectorButtonAttribute : Attribute
    {
    }

    public sealed class InspectorCommentAttribute : Attribute
    {
        public InspectorCommentAttribute(string comment)
        {
        }

        public InspectorCommentAttribute(CommentType type, string comment)
        {
        }
    }

    public sealed class InspectorDatabaseEditorAttribute : Attribute
    {
    }

    public sealed class InspectorHeaderAttribute : Attribute
    {
        public InspectorHeaderAttribute(string header)
        {
        }
    }

    public sealed class InspectorMarginAttribute : Attribute
    {
        public InspectorMarginAttribute(int margin)
        {
        }
    }

    public sealed class InspectorOrderAttribute : Attribute
    {
        public InspectorOrderAttribute(double order)
        {
        }
    }

    public sealed class InspectorShowIfAttribute : Attribute
    {
        public InspectorShowIfAttribute(string conditionalMemberName)
        {
        }
    }
}

// Imported only; the internal marker makes the namespace exist in this assembly.
namespace FullSerializer
{
    internal class NamespaceMarker
    {
    }
}
