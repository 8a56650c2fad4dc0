// Stand-in for Unity's RectTransform and RectTransformUtility (UnityEngine): as in Unity, the
// anchored position, anchors, pivot and sizeDelta are kept, and the rect and the local position
// are computed from them and the parent's rect, so children follow their parent's rect.
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }

        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);
        private Vector2 _sizeDelta = new Vector2(100f, 100f);
        private Vector2 _anchored;
        private float _z;

        public Vector2 anchorMin { get { return _anchorMin; } set { _anchorMin = value; hasChanged = true; } }
        public Vector2 anchorMax { get { return _anchorMax; } set { _anchorMax = value; hasChanged = true; } }
        public Vector2 pivot { get { return _pivot; } set { _pivot = value; hasChanged = true; } }
        public Vector2 sizeDelta { get { return _sizeDelta; } set { _sizeDelta = value; hasChanged = true; } }
        public Vector2 anchoredPosition { get { return _anchored; } set { _anchored = value; hasChanged = true; } }

        // The pivot's place in the parent: the anchors' reference point plus the anchored position.
        public override Vector3 localPosition
        {
            get
            {
                Vector2 r = AnchorReference();
                return new Vector3(r.x + _anchored.x, r.y + _anchored.y, _z);
            }
            set
            {
                Vector2 r = AnchorReference();
                _anchored = new Vector2(value.x - r.x, value.y - r.y);
                _z = value.z;
                hasChanged = true;
            }
        }

        internal override void TakeOver(Transform old)
        {
            base.TakeOver(old);
            localPosition = old.m_LocalPosition;
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                Vector2 size = sizeDelta - offset;
                Vector2 pos = anchoredPosition + Vector2.Scale(offset, Vector2.one - pivot);
                sizeDelta = size;
                anchoredPosition = pos;
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                Vector2 size = sizeDelta + offset;
                Vector2 pos = anchoredPosition + Vector2.Scale(offset, pivot);
                sizeDelta = size;
                anchoredPosition = pos;
            }
        }

        // The rect in this transform's own space: its size from the parent's rect and the
        // anchors plus sizeDelta, placed about the pivot.
        public Rect rect
        {
            get
            {
                FitCanvas();
                Vector2 size = Size();
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 parentSize = ParentRect().size;
            Vector2 delta = sizeDelta;
            float span = i == 0 ? parentSize.x * (_anchorMax.x - _anchorMin.x) : parentSize.y * (_anchorMax.y - _anchorMin.y);
            if (i == 0) delta.x = size - span; else delta.y = size - span;
            sizeDelta = delta;
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            // Throws here; Unity instead logs an error and returns, leaving the array as it was.
            if (fourCornersArray == null || fourCornersArray.Length < 4) throw new ArgumentException("needs an array of four");
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        private Vector2 Size()
        {
            Vector2 parentSize = ParentRect().size;
            return new Vector2(
                parentSize.x * (_anchorMax.x - _anchorMin.x) + _sizeDelta.x,
                parentSize.y * (_anchorMax.y - _anchorMin.y) + _sizeDelta.y);
        }

        private Rect ParentRect()
        {
            RectTransform p = parent as RectTransform;
            return p != null ? p.rect : new Rect(0f, 0f, 0f, 0f);
        }

        // The point in the parent's rect that anchoredPosition is measured from.
        private Vector2 AnchorReference()
        {
            Rect p = ParentRect();
            return new Vector2(
                p.xMin + p.width * (_anchorMin.x + (_anchorMax.x - _anchorMin.x) * _pivot.x),
                p.yMin + p.height * (_anchorMin.y + (_anchorMax.y - _anchorMin.y) * _pivot.y));
        }

        // A screen-space root canvas covers the screen.
        private void FitCanvas()
        {
            Canvas c = GetComponent<Canvas>();
            if (c != null && c.enabled && c.CoversScreen) c.FitScreen();
        }
    }

    public static class RectTransformUtility
    {
        // The screen point's ray met with the rect's plane, in the rect's space. With no camera
        // (an overlay canvas) screen points are world points.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            Vector3 origin, dir;
            if (cam == null)
            {
                origin = new Vector3(screenPoint.x, screenPoint.y, -100f);
                dir = Vector3.forward;
            }
            else
            {
                // The camera's projection run backwards: the pixel's ray from the camera.
                Rect px = cam.pixelRect;
                float nx = (screenPoint.x - px.x) / px.width * 2f - 1f;
                float ny = (screenPoint.y - px.y) / px.height * 2f - 1f;
                Transform ct = cam.transform;
                if (cam.orthographic)
                {
                    origin = ct.position + ct.rotation * new Vector3(nx * cam.orthographicSize * cam.aspect, ny * cam.orthographicSize, 0f);
                    dir = ct.rotation * Vector3.forward;
                }
                else
                {
                    float tanHalf = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
                    origin = ct.position;
                    dir = ct.rotation * new Vector3(nx * tanHalf * cam.aspect, ny * tanHalf, 1f);
                }
            }
            Vector3 normal = rect.rotation * Vector3.back;
            float denom = Vector3.Dot(dir, normal);
            if (Mathf.Abs(denom) < 1e-6f) return false;
            // A negative t, where the plane lies behind the ray's origin, still gives a point and
            // true in this stub; Unity returns false when the ray points away from the rect's
            // plane.
            float t = Vector3.Dot(rect.position - origin, normal) / denom;
            Vector3 hit = origin + dir * t;
            Vector3 local = rect.InverseTransformPoint(hit);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 s = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(s.x, s.y);
        }
    }
}
