/*
 * Builds and animates the painting-style visual for a portal opening. CreatePainting sets up a
 * root turned toward the wall, an empty slider, a dark back quad and two mirrored flap meshes,
 * then calls SetOpen(0). SetOpen turns the opened fraction into a height, resizes the back quad
 * and rebuilds both flaps whenever the value moves by at least 0.002. BuildFlap lays each plank
 * row along a curve whose curl grows with distance below the top, and fills three submeshes:
 * front, back with edge, and teeth.
 */
using UnityEngine;

namespace Pridedex.Portals
{
    // The sheet drawn at a portal opening: two flaps made of planks across the width, each row
    // bent along a hang curve and built fresh as the opening grows. Seam teeth hang off the
    // planks, except when the flaps carry a painting.
    internal class PortalSkin : UnityEngine.MonoBehaviour
    {
        private const int Rows = 16;          // planks in the door
        private const int Cols = 18;          // hang segments per plank (height resolution)
        /// <summary>
        /// Gap between a flap's front and back surfaces, and also the root's distance out from the
        /// wall face.
        /// </summary>
        private const float Thickness = 0.012f;
        private const float TeethLen = 0.03f;

        private float _w, _h;                 // sheet size on the wall
        private readonly System.Collections.Generic.List<(Transform t, float row)> _seamTeeth =
            new System.Collections.Generic.List<(Transform t, float row)>();
        private Transform _slider;
        private Transform _back;
        private UnityEngine.Mesh _flapL, _flapR;
        private bool _painting;
        private UnityEngine.Vector2 _texScale = UnityEngine.Vector2.one, _texOffset = UnityEngine.Vector2.zero;

        /// <summary>
        /// Starts outside the 0 to 1 range, so the first SetOpen with any fraction in that range
        /// rebuilds.
        /// </summary>
        private float _lastOpen = -1f;

        // Painting variant: the flaps carry the canvas image, with a dark back quad behind the
        // opening.
        public static PortalSkin CreatePainting(UnityEngine.Transform parent, UnityEngine.Vector3 face,
            UnityEngine.Vector3 outward, UnityEngine.Vector3 seamUp, float w, float h, UnityEngine.Material canvas,
            string name)
        {
            UnityEngine.GameObject root = new UnityEngine.GameObject("PaintingVisual " + name);
            root.transform.SetParent(parent, true);
            // Local +z points into the wall and local +y follows seamUp. The flaps and back quad
            // are built at small negative z, which places them in front of the wall.
            root.transform.SetPositionAndRotation(face + outward * Thickness,
                UnityEngine.Quaternion.LookRotation(-outward, seamUp));

            PortalSkin s = root.AddComponent<PortalSkin>();
            s._w = w;
            s._h = h;
            s._painting = true;

            UnityEngine.Material body = Mats.Body(new UnityEngine.Color(0.06f, 0.035f, 0.03f), 0.02f);
            UnityEngine.Material hole = Mats.Body(new UnityEngine.Color(0.01f, 0.005f, 0.005f), 0f);

            // An empty transform that SetOpen still positions, so it must exist before the first
            // SetOpen call.
            s._slider = new UnityEngine.GameObject("NoSlider").transform;
            s._slider.SetParent(root.transform, false);

            s._back = Mats.Part(root.transform, UnityEngine.PrimitiveType.Quad,
                new UnityEngine.Vector3(0f, 0f, -0.002f), UnityEngine.Vector3.one, hole);
            s._back.name = "HoleBack";

            // Submesh 0, the front, shows the canvas, or falls back to the body colour when no
            // canvas is given.
            UnityEngine.Material image = canvas != null ? canvas : body;
            s._flapL = s.MakeFlap("Flap L", new[] {image, body, body});
            s._flapR = s.MakeFlap("Flap R", new[] {image, body, body});
            s.SetOpen(0f);
            return s;
        }

        private UnityEngine.Mesh MakeFlap(string name, UnityEngine.Material[] mats)
        {
            UnityEngine.GameObject go = new UnityEngine.GameObject(name);
            go.transform.SetParent(transform, false);
            UnityEngine.Mesh mesh = new UnityEngine.Mesh {name = name};
            mesh.MarkDynamic();
            go.AddComponent<UnityEngine.MeshFilter>().sharedMesh = mesh;
            UnityEngine.MeshRenderer r = go.AddComponent<UnityEngine.MeshRenderer>();
            r.sharedMaterials = mats;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            return mesh;
        }

        public void SetOpen(float open)
        {
            // Skips the rebuild for changes under 0.002 of the open fraction.
            if (UnityEngine.Mathf.Abs(open - _lastOpen) < 0.002f)
                return;
            _lastOpen = open;
            float oh = open * _h;
            foreach ((UnityEngine.Transform t, float row) in _seamTeeth)
                t.gameObject.SetActive(row > oh);
            _slider.localPosition =
                new UnityEngine.Vector3(0f, UnityEngine.Mathf.Clamp(oh, 0.05f, _h - 0.02f), -0.022f);
            bool hang = oh > 0.02f;
            _back.gameObject.SetActive(hang);
            if (hang)
            {
                // Centred at half the open height and scaled to height oh, so the quad runs from y
                // = 0 to oh.
                _back.localPosition = new UnityEngine.Vector3(0f, oh * 0.5f, -0.002f);
                _back.localScale = new UnityEngine.Vector3(_w, oh, 1);
            }
            BuildFlap(_flapL, -1, oh);
            BuildFlap(_flapR, +1, oh);
        }

        private void BuildFlap(UnityEngine.Mesh mesh, int sgn, float oh)
        {
            mesh.Clear();
            if (oh < 0.02f)
                return;
            float halfW = _w * 0.5f;
            var verts = new System.Collections.Generic.List<UnityEngine.Vector3>();
            var vertsOut = new System.Collections.Generic.List<UnityEngine.Vector3>();
            var uvs = new System.Collections.Generic.List<UnityEngine.Vector2>();
            var trisF = new System.Collections.Generic.List<int>();
            var trisB = new System.Collections.Generic.List<int>();
            var trisEdge = new System.Collections.Generic.List<int>();

            // Hang curve per row: rows 0.35 m or more below the top of the opening curl fully,
            // rows near the top hang straight.
            UnityEngine.Vector3[] tan = new UnityEngine.Vector3[(Rows + 1) * (Cols + 1)];
            var hipX = new UnityEngine.Vector3[Rows + 1];
            var hipN = new UnityEngine.Vector3[Rows + 1];
            for (int r = 0; r <= Rows; ++r)
            {
                // f is the curl amount. With oh = 0.7, the top row (y = 0.7) gets f = 0 and hangs
                // flat, the middle row (y = 0.35) gets f = 1, and SmoothStep eases between them.
                float y = oh * r / Rows;
                float f = UnityEngine.Mathf.Clamp01((oh - y) / 0.35f);
                f = UnityEngine.Mathf.SmoothStep(0f, 1f, f);
                // At f = 0, theta stays at pi, so each step moves x by -step and z by 0 and the
                // row runs flat from halfW to 0. At f = 1, the row starts at 0.38 pi and turns
                // through a further 2.3 pi along its length.
                float a0 = UnityEngine.Mathf.PI - f * UnityEngine.Mathf.PI * 0.62f;
                float dTheta = f * 2.3f * UnityEngine.Mathf.PI / halfW;
                float x = halfW;
                float z = 0f;
                float step = halfW / Cols;
                for (int c = 0; c <= Cols; ++c)
                {
                    float sWall = c * step;
                    float theta = a0 - dTheta * sWall;
                    // z is clamped at zero, so no vertex comes closer to the wall than local z =
                    // -0.004.
                    UnityEngine.Vector3 pos = new UnityEngine.Vector3(sgn * x, y, -UnityEngine.Mathf.Max(z, 0f) - 0.004f);
                    verts.Add(pos);
                    var t2 = new UnityEngine.Vector2(-UnityEngine.Mathf.Sin(theta), UnityEngine.Mathf.Cos(theta));
                    // The row's normal at this point, mirrored by sgn; the back surface is the
                    // front surface pushed along it by Thickness.
                    var tf = new UnityEngine.Vector3(sgn * t2.x, 0, -t2.y);
                    tan[r * (Cols + 1) + c] = tf;
                    vertsOut.Add(pos + tf * Thickness);
                    UnityEngine.Vector3 wp = transform.TransformPoint(new UnityEngine.Vector3(sgn * (halfW - sWall), y, 0));
                    UnityEngine.Vector3 wr = transform.right;
                    float sW = UnityEngine.Vector3.Dot(wp, new UnityEngine.Vector3(wr.x, 0, wr.z).normalized) * 0.5f;
                    // Painting UVs follow the flat position across the width, not the curled one.
                    // sWall = 0 gives u = 0 or 1 at the outer edge, and sWall = halfW gives u =
                    // 0.5 in the middle, so the image stays whole as rows curl.
                    if (_painting)
                        uvs.Add(new UnityEngine.Vector2(0.5f + sgn * (halfW - sWall) / _w, y / _h));
                    else
                        uvs.Add(new UnityEngine.Vector2(sW * _texScale.x + _texOffset.x,
                            wp.y * 0.5f * _texScale.y + _texOffset.y));
                    if (c < Cols)
                    {
                        // Advances using the angle at the middle of the step, which keeps the
                        // polyline close to the curve.
                        float thetaM = a0 - dTheta * (sWall + step * 0.5f);
                        x += step * UnityEngine.Mathf.Cos(thetaM);
                        z += step * UnityEngine.Mathf.Sin(thetaM);
                    }
                    else
                    {
                        // Records the row's last vertex and its running direction, used later to
                        // place and orient the seam teeth.
                        hipX[r] = pos;
                        hipN[r] = new UnityEngine.Vector3(sgn * UnityEngine.Mathf.Cos(theta), 0f,
                            -UnityEngine.Mathf.Sin(theta));
                    }
                }
            }

            int stride = Cols + 1;
            var all = new System.Collections.Generic.List<UnityEngine.Vector3>(verts);
            int nOff = all.Count;
            all.AddRange(vertsOut);
            var uvsFull = new System.Collections.Generic.List<UnityEngine.Vector2>(uvs);
            uvsFull.AddRange(uvs);
            for (int r = 0; r < Rows; ++r)
                for (int c = 0; c < Cols; ++c)
                {
                    int a = r * stride + c;
                    int b = a + 1;
                    int d = a + stride;
                    int e = d + 1;
                    // Mirroring x flips handedness, so the winding is swapped between the flaps to
                    // keep both fronts facing the same way; the back always uses the opposite
                    // order.
                    if (sgn > 0)
                    {
                        trisF.AddRange(new[] {a, b, d, b, e, d});
                        trisB.AddRange(new[] {nOff + a, nOff + d, nOff + b, nOff + b, nOff + d, nOff + e});
                    }
                    else
                    {
                        trisF.AddRange(new[] {a, d, b, b, d, e});
                        trisB.AddRange(new[] {nOff + a, nOff + b, nOff + d, nOff + b, nOff + e, nOff + d});
                    }
                }
            for (int r = 0; r < Rows; ++r)
            {
                int a = r * stride + Cols;
                int d = a + stride;
                // Closes the free edge between front and back with both windings so it shows from
                // either side; it is drawn with the back material.
                trisB.AddRange(new[] {a, nOff + a, d, d, nOff + a, nOff + d});
                trisB.AddRange(new[] {a, d, nOff + a, d, nOff + d, nOff + a});
            }

            // Seam teeth on every other row at the flap's outer edge (none at all when the planks
            // carry a painting), each sticking out along the row's edge normal.
            float qSide = oh / Rows;
            // Every row qualifies unless the flap carries a painting.
            bool seamRow(int r) => !_painting;
            for (int r = 0; r < Rows; ++r)
            {
                if (!seamRow(r))
                    continue;
                // The right flap takes even rows and the left flap odd rows, so teeth alternate
                // between the two flaps.
                if ((r + (sgn > 0 ? 0 : 1)) % 2 != 0)
                    continue;
                UnityEngine.Vector3 sp = (hipX[r] + hipX[r + 1]) * 0.5f;
                var nrm = (hipN[r] + hipN[r + 1]).normalized;
                UnityEngine.Vector3 half =
                    UnityEngine.Vector3.up * qSide * 0.32f;
                UnityEngine.Vector3 a = sp - half, b = sp + half;
                UnityEngine.Vector3 c = sp + nrm * TeethLen + half;
                UnityEngine.Vector3 d = sp + nrm * TeethLen - half;
                int off = all.Count;
                all.Add(a);
                all.Add(b);
                all.Add(c);
                all.Add(d);
                uvsFull.Add(UnityEngine.Vector2.zero);
                uvsFull.Add(UnityEngine.Vector2.up);
                uvsFull.Add(UnityEngine.Vector2.one);
                uvsFull.Add(UnityEngine.Vector2.right);
                trisEdge.AddRange(new[] {off, off + 1, off + 2, off, off + 2, off + 3});
                // The second winding makes each tooth quad visible from both sides.
                trisEdge.AddRange(new[] {off, off + 2, off + 1, off, off + 3, off + 2});
            }
            mesh.SetVertices(all);
            mesh.SetUVs(0, uvsFull);
            // The submesh order matches the material array from CreatePainting: front, then back
            // with edge, then teeth.
            mesh.subMeshCount = 3;
            mesh.SetTriangles(trisF, 0);
            mesh.SetTriangles(trisB, 1);
            mesh.SetTriangles(trisEdge, 2);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }
    }
}
