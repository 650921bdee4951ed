// Stand-in for the Unity engine's Transform: a node of the parent/child hierarchy with a local
// pose (position, rotation, scale), and the world pose and the point, vector and direction
// mappings worked out through its parents.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps each node's local pose and works out its world pose and point and vector mappings
    /// recursively through parentNode, with SetParent keeping each parent's children list in step.
    /// Unlike Unity, which refuses to parent a transform under itself or one of its own children,
    /// SetParent here does not check for such a cycle.
    /// </summary>
    public class Transform : Component
    {
        internal Transform parentNode;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform()
        {
        }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get { return parentNode is null ? localPosition : parentNode.TransformPoint(localPosition); }
            set { localPosition = parentNode is null ? value : parentNode.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentNode is null ? localRotation : parentNode.rotation * localRotation; }
            set { localRotation = parentNode is null ? value : Quaternion.Inverse(parentNode.rotation) * value; }
        }

        // The scales multiplied down the chain, leaving out any skew of turned parents, as Unity does.
        public Vector3 lossyScale
        {
            get { return parentNode is null ? localScale : Vector3.Scale(parentNode.lossyScale, localScale); }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 right { get { return rotation * Vector3.right; } }

        // worldPositionStays keeps the world pose (and the lossy scale) under the new parent;
        // otherwise the local pose is kept.
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position, scale = lossyScale;
            Quaternion worldRotation = rotation;
            if (!(parentNode is null))
            {
                parentNode.children.Remove(this);
            }
            parentNode = parent ? parent : null;
            if (!(parentNode is null))
            {
                parentNode.children.Add(this);
            }
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 above = parentNode is null ? Vector3.one : parentNode.lossyScale;
                localScale = new Vector3(scale.x / above.x, scale.y / above.y, scale.z / above.z);
            }
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform node = this; !(node is null); node = node.parentNode)
            {
                if (node == parent)
                {
                    return true;
                }
            }
            return false;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, position);
            return parentNode is null ? p : parentNode.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = parentNode is null ? position : parentNode.InverseTransformPoint(position);
            return Unscale(Quaternion.Inverse(localRotation) * (p - localPosition));
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = localRotation * Vector3.Scale(localScale, vector);
            return parentNode is null ? v : parentNode.TransformVector(v);
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 v = parentNode is null ? vector : parentNode.InverseTransformVector(vector);
            return Unscale(Quaternion.Inverse(localRotation) * v);
        }

        public Vector3 TransformDirection(Vector3 direction)
        {
            return rotation * direction;
        }

        Vector3 Unscale(Vector3 v)
        {
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }
    }
}
