using UnityEngine;

namespace SeidrEnchanting
{
    /// <summary>
    /// Holds a material made for one effect and destroys it together with its host.
    /// </summary>
    public sealed class SeidrOwnedMaterial : MonoBehaviour
    {
        public Material Material;

        private void OnDestroy()
        {
            if (Material != null) Destroy(Material);
        }
    }

    /// <summary>
    /// An electric arc between two points given in a container's space. Every frame the line is
    /// laid again in world space: along the segment, bowed sideways by the sag at its middle, with
    /// its inner points jittered so the arc crackles.
    /// </summary>
    public sealed class SeidrVoltageArc : MonoBehaviour
    {
        private LineRenderer _line;
        private Transform _space;
        private Vector3 _from;
        private Vector3 _to;
        private float _sag;
        private int _points;
        private float _jitter;

        public void Setup(LineRenderer line, Transform space, Vector3 from, Vector3 to, float sag, int points, float jitter)
        {
            _line = line;
            _space = space;
            _from = from;
            _to = to;
            _sag = sag;
            _points = Mathf.Max(2, points);
            _jitter = jitter;
            if (_line != null) _line.positionCount = _points;
            Shape();
        }

        private void LateUpdate()
        {
            Shape();
        }

        private void Shape()
        {
            if (_line == null || _space == null) return;
            Vector3 along = _to - _from;
            Vector3 side = Vector3.Cross(along, Vector3.forward);
            if (side.sqrMagnitude < 1e-8f) side = Vector3.Cross(along, Vector3.up);
            side = side.sqrMagnitude < 1e-8f ? Vector3.up : side.normalized;
            for (int i = 0; i < _points; i++)
            {
                float t = i / (float)(_points - 1);
                // 4t(1-t) is 0 at both ends and 1 at the middle, so the ends stay on their points.
                float bow = 4f * t * (1f - t);
                Vector3 p = _from + along * t + side * (_sag * bow);
                if (i > 0 && i < _points - 1)
                    p += new Vector3(Random.Range(-_jitter, _jitter), Random.Range(-_jitter, _jitter), Random.Range(-_jitter, _jitter));
                _line.SetPosition(i, _space.TransformPoint(p));
            }
        }
    }
}
