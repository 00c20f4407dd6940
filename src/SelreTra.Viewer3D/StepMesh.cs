/*
 * Turns STEP text into a triangle mesh using regular expressions rather than a full STEP parser.
 * Parse first indexes every entity by id. Then, for each POLY_LOOP and EDGE_LOOP, it follows the
 * references down to CARTESIAN_POINT coordinates, adds each point to Positions once, and fans the
 * loop into triangles. Surfaces, curves and placements are not read, so curved faces appear only
 * through their boundary loops.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelreTra.Viewer3D
{
    /// <summary>
    /// STEP (ISO 10303-21) 面片网格: 取每个 POLY_LOOP 与 EDGE_LOOP 的顶点, 扇形三角化。
    /// 不用 WPF 类型, 以便命令行 (--selftest) 在 Mono 下解析。
    /// </summary>
    public class StepMesh
    {
        /// <summary>顶点坐标, 每项 {x, y, z}。</summary>
        public List<double[]> Positions { get; private set; }
        /// <summary>三角形顶点索引, 每 3 个一组。</summary>
        public List<int> Indices { get; private set; }

        public StepMesh() { Positions = new List<double[]>(); Indices = new List<int>(); }

        public static StepMesh Parse(string stepText)
        {
            // #id = NAME(args); quoted strings are blanked first, so a name holding ";" or "(" cannot
            // split or shift an entity.
            var text = Regex.Replace(stepText ?? "", @"'[^']*'", "''");
            var ents = new Dictionary<int, KeyValuePair<string, string>>();
            // Only simple entities of the form NAME(args); match; complex entities written as
            // #1=(A()B()); are skipped. When an id repeats, the last entity wins.
            foreach (Match m in Regex.Matches(text, @"#(\d+)\s*=\s*([A-Z0-9_]+)\s*\(([^;]*)\)\s*;"))
                ents[int.Parse(m.Groups[1].Value)] = new KeyValuePair<string, string>(m.Groups[2].Value, m.Groups[3].Value);

            var mesh = new StepMesh();
            var pointIndex = new Dictionary<int, int>();
            // Memoized by entity id, so a point shared by several loops becomes one vertex. A
            // reference that is not a CARTESIAN_POINT gives -1.
            Func<int, int> point = id =>
            {
                int idx;
                if (pointIndex.TryGetValue(id, out idx)) return idx;
                KeyValuePair<string, string> e;
                if (!ents.TryGetValue(id, out e) || e.Key != "CARTESIAN_POINT") return -1;
                // The arguments look like '',(x,y,z), so the first '(' opens the coordinate list.
                // Example: '',(1.,2.5,0.) gives {1, 2.5, 0}; a 2D point gets z = 0.
                var inner = e.Value.Substring(e.Value.IndexOf('(') + 1);
                var xyz = inner.Substring(0, inner.IndexOf(')')).Split(',')
                    .Select(x => double.Parse(x.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture)).ToList();
                while (xyz.Count < 3) xyz.Add(0);
                mesh.Positions.Add(xyz.Take(3).ToArray());
                return pointIndex[id] = mesh.Positions.Count - 1;
            };
            Func<int, int> vertex = id =>
            {
                KeyValuePair<string, string> e;
                return ents.TryGetValue(id, out e) && e.Key == "VERTEX_POINT" ? point(Refs(e.Value).FirstOrDefault()) : -1;
            };

            foreach (var e in ents.Values)
            {
                var loop = new List<int>();
                if (e.Key == "POLY_LOOP")
                    loop = Refs(e.Value).Select(point).ToList();
                else if (e.Key == "EDGE_LOOP")
                {
                    foreach (var oeId in Refs(e.Value))
                    {
                        // ORIENTED_EDGE('',*,*,#edge,.T.): the loop walks each edge from its start,
                        // which is the EDGE_CURVE's end vertex when the orientation is .F.
                        KeyValuePair<string, string> oe, ec;
                        if (!ents.TryGetValue(oeId, out oe) || oe.Key != "ORIENTED_EDGE") continue;
                        var edgeId = Refs(oe.Value).FirstOrDefault();
                        if (!ents.TryGetValue(edgeId, out ec) || ec.Key != "EDGE_CURVE") continue;
                        var ends = Refs(ec.Value);
                        if (ends.Count < 2) continue;
                        loop.Add(vertex(oe.Value.Contains(".F.") ? ends[1] : ends[0]));
                    }
                }
                else continue;
                // References that could not be resolved are dropped before fanning, so a loop
                // keeps only its resolvable points.
                loop = loop.Where(i => i >= 0).ToList();
                // Fan triangulation: a loop a,b,c,d gives triangles (a,b,c) and (a,c,d), and fewer
                // than 3 points give none. The result is exact only for convex loops.
                for (int i = 1; i + 1 < loop.Count; i++)
                    mesh.Indices.AddRange(new[] { loop[0], loop[i], loop[i + 1] });
            }
            return mesh;
        }

        private static List<int> Refs(string args)
        {
            return Regex.Matches(args, @"#(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
        }
    }
}
