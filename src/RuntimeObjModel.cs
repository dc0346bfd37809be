/*
 * Reads a Wavefront OBJ file and its MTL libraries at run time and builds a GameObject with one
 * child mesh and material per material name used by the faces. Load streams the OBJ once, sorting
 * face corners into MeshGroup buckets by usemtl name. It then reads every mtllib file into
 * MaterialInfo records and passes each non-empty group to BuildMaterial. LoadMaterialForAnimation
 * builds the same kind of material by name without building meshes, and keeps two static caches
 * for the life of the process: parsed MTL data per OBJ path, and finished materials per OBJ, name
 * and skin. Every material created here is set up for alpha-tested cutout rendering.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace FanRunnerTestClone
{
    internal static class RuntimeObjModel
    {
        /// <summary>
        /// Parsed MTL records per full OBJ path, compared ignoring case; a missing OBJ stores an
        /// empty dictionary so it is not looked up again.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, MaterialInfo>> AnimatedMaterialInfoCache =
            new Dictionary<string, Dictionary<string, MaterialInfo>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Finished materials keyed by OBJ path, material name and skin path joined with '|';
        /// callers with the same key get the same Material instance, so editing it affects every
        /// user.
        /// </summary>
        private static readonly Dictionary<string, Material> AnimatedMaterialCache =
            new Dictionary<string, Material>(StringComparer.Ordinal);

        /// <summary>
        /// Throws FileNotFoundException when the file is absent and InvalidDataException when it
        /// yields no vertices or triangles; malformed numbers throw from ParseFloat or
        /// ResolveIndex. The default group is created up front so faces that appear before any
        /// usemtl land in a group named Creeper.
        /// </summary>
        public static GameObject Load(string objPath, string fallbackSkinPath, Action<string> warning)
        {
            if (string.IsNullOrEmpty(objPath) || !File.Exists(objPath))
            {
                throw new FileNotFoundException("Creeper OBJ model is missing.", objPath);
            }

            var directory = Path.GetDirectoryName(objPath) ?? string.Empty;
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var normals = new List<Vector3>();
            var groups = new Dictionary<string, MeshGroup>(StringComparer.Ordinal);
            var materialFiles = new List<string>();
            string currentMaterial = "Creeper";
            GetGroup(groups, currentMaterial);

            foreach (string raw in File.ReadLines(objPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                // A null separator array splits on any whitespace, so tabs and repeated spaces are
                // accepted.
                var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }

                switch (parts[0])
                {
                    case "v":
                        // Only the first three numbers are used; a fourth w component or trailing
                        // values are ignored.
                        if (parts.Length >= 4)
                        {
                            vertices.Add(new Vector3(
                                ParseFloat(parts[1]),
                                ParseFloat(parts[2]),
                                ParseFloat(parts[3])));
                        }
                        break;
                    case "vt":
                        // A third texture coordinate, if present, is dropped.
                        if (parts.Length >= 3)
                        {
                            uvs.Add(new Vector2(ParseFloat(parts[1]), ParseFloat(parts[2])));
                        }
                        break;
                    case "vn":
                        if (parts.Length >= 4)
                        {
                            normals.Add(new Vector3(
                                ParseFloat(parts[1]),
                                ParseFloat(parts[2]),
                                ParseFloat(parts[3])));
                        }
                        break;
                    case "mtllib":
                        if (parts.Length >= 2)
                        {
                            // The whole remainder of the line is kept as one file name, spaces
                            // included, and is resolved against the OBJ's folder later.
                            materialFiles.Add(line.Substring(parts[0].Length).Trim());
                        }
                        break;
                    case "usemtl":
                        // An empty or missing name falls back to the default group; the group is
                        // created even if no face follows, and empty groups are skipped when parts
                        // are built.
                        currentMaterial = parts.Length >= 2
                            ? line.Substring(parts[0].Length).Trim()
                            : "Creeper";
                        if (String.IsNullOrEmpty(currentMaterial))
                        {
                            currentMaterial = "Creeper";
                        }
                        GetGroup(groups, currentMaterial);
                        break;
                    case "f":
                        // A face needs at least three corners after the keyword; AddFace resolves
                        // indices against the lists read so far, so negative relative indices
                        // refer to earlier lines.
                        if (parts.Length >= 4)
                        {
                            AddFace(GetGroup(groups, currentMaterial), parts, vertices, uvs, normals);
                        }
                        break;
                }
            }

            // Triangles stores three indices per triangle, so this sum is an index count; only
            // whether it is zero matters.
            int triangleCount = 0;
            foreach (MeshGroup group in groups.Values)
            {
                triangleCount += group.Triangles.Count;
            }

            if (vertices.Count == 0 || triangleCount == 0)
            {
                throw new InvalidDataException("Creeper OBJ has no usable triangles: " + objPath);
            }

            // Libraries are read in mtllib order into one dictionary, so a material defined again
            // in a later file replaces the earlier record.
            var infos = new Dictionary<string, MaterialInfo>(StringComparer.Ordinal);
            for (int index = 0; index < materialFiles.Count; index++)
            {
                ReadMaterialLibrary(Path.Combine(directory, materialFiles[index]), infos);
            }

            var root = new GameObject("Fan_CreeperRunner_StaticVisual");
            // Any failure while building parts destroys the root and its children before
            // rethrowing, so no half-built object stays in the scene.
            try
            {
                int createdParts = 0;
                foreach (MeshGroup group in groups.Values)
                {
                    if (group.Triangles.Count == 0)
                    {
                        continue;
                    }

                    var mesh = new Mesh();
                    mesh.name = "CreeperMesh_" + SafeName(group.MaterialName);
                    // Groups with more than 65535 vertices switch to 32-bit indices; this must
                    // happen before SetTriangles receives large index values.
                    if (group.Vertices.Count > 65535)
                    {
                        mesh.indexFormat = IndexFormat.UInt32;
                    }
                    mesh.SetVertices(group.Vertices);
                    mesh.SetUVs(0, group.UVs);
                    // File normals are used only when every vertex in the group had one.
                    if (group.HasCompleteNormals && group.Normals.Count == group.Vertices.Count)
                    {
                        mesh.SetNormals(group.Normals);
                    }
                    mesh.SetTriangles(group.Triangles, 0, true);
                    // Must follow SetTriangles because recalculated normals are derived from the
                    // triangle faces.
                    if (!group.HasCompleteNormals || group.Normals.Count != group.Vertices.Count)
                    {
                        mesh.RecalculateNormals();
                    }
                    mesh.RecalculateBounds();

                    var part = new GameObject("CreeperMesh_" + SafeName(group.MaterialName));
                    part.transform.SetParent(root.transform, false);
                    part.AddComponent<MeshFilter>().sharedMesh = mesh;
                    MeshRenderer renderer = part.AddComponent<MeshRenderer>();
                    // Each part gets a newly built material rather than one from
                    // AnimatedMaterialCache.
                    renderer.sharedMaterial = BuildMaterial(group.MaterialName, infos, directory, fallbackSkinPath, warning);
                    createdParts++;
                }

                if (createdParts == 0)
                {
                    throw new InvalidDataException("No Creeper mesh parts were created from the OBJ.");
                }

                return root;
            }
            catch
            {
                UnityEngine.Object.Destroy(root);
                throw;
            }
        }

        /// <summary>
        /// Normalizes both paths with Path.GetFullPath so different spellings of one file share
        /// cache entries, then returns a cached material unless it was destroyed; Unity's
        /// overloaded null check treats a destroyed Material as null, so it is rebuilt. Missing OBJ
        /// or MTL files do not throw here; BuildMaterial then falls back to white diffuse and the
        /// skin texture.
        /// </summary>
        internal static Material LoadMaterialForAnimation(
            string materialName,
            string objPath,
            string fallbackSkinPath,
            Action<string> warning)
        {
            string normalizedObj = string.IsNullOrEmpty(objPath) ? string.Empty : Path.GetFullPath(objPath);
            string directory = Path.GetDirectoryName(normalizedObj) ?? string.Empty;
            string normalizedSkin = string.IsNullOrEmpty(fallbackSkinPath) ? string.Empty : Path.GetFullPath(fallbackSkinPath);

            string cacheKey = normalizedObj + "|" + (materialName ?? string.Empty) + "|" + normalizedSkin;
            Material cached;
            if (AnimatedMaterialCache.TryGetValue(cacheKey, out cached) && cached != null)
            {
                return cached;
            }

            // MTL data is cached per OBJ path alone, so every material name from the same OBJ
            // reuses one parse.
            string infoKey = normalizedObj;
            Dictionary<string, MaterialInfo> infos;
            if (!AnimatedMaterialInfoCache.TryGetValue(infoKey, out infos))
            {
                infos = new Dictionary<string, MaterialInfo>(StringComparer.Ordinal);
                if (!string.IsNullOrEmpty(normalizedObj) && File.Exists(normalizedObj))
                {
                    foreach (string rawLine in File.ReadLines(normalizedObj))
                    {
                        string line = rawLine.Trim();
                        // Only a line starting with 'mtllib' and a space is recognised here; those
                        // seven characters are cut and surrounding quotes removed.
                        if (line.StartsWith("mtllib ", StringComparison.Ordinal))
                        {
                            ReadMaterialLibrary(Path.Combine(directory, line.Substring(7).Trim().Trim('"')), infos);
                        }
                    }
                }
                AnimatedMaterialInfoCache[infoKey] = infos;
            }

            Material material = BuildMaterial(materialName, infos, directory, normalizedSkin, warning);
            AnimatedMaterialCache[cacheKey] = material;
            return material;
        }

        /// <summary>
        /// Returns the existing bucket for a name or adds an empty one, so repeated usemtl lines
        /// for the same name append to one mesh.
        /// </summary>
        private static MeshGroup GetGroup(Dictionary<string, MeshGroup> groups, string name)
        {
            MeshGroup value;
            if (!groups.TryGetValue(name, out value))
            {
                value = new MeshGroup(name);
                groups.Add(name, value);
            }
            return value;
        }

        /// <summary>
        /// Turns one f line into fan triangles inside the group. Each corner token is v, v/vt,
        /// v//vn or v/vt/vn; a corner with an empty position or an index past the lists read so far
        /// is dropped, and a uv or normal index resolving below zero counts as absent. Corners are
        /// deduplicated per group by the (position, uv, normal) triple, so one OBJ position with
        /// two different UVs becomes two Unity vertices.
        /// </summary>
        private static void AddFace(
            MeshGroup group,
            string[] face,
            List<Vector3> vertices,
            List<Vector2> uvs,
            List<Vector3> normals)
        {
            var indices = new List<int>(face.Length - 1);
            for (int tokenIndex = 1; tokenIndex < face.Length; tokenIndex++)
            {
                string[] pieces = face[tokenIndex].Split('/');
                if (pieces.Length == 0 || pieces[0].Length == 0)
                {
                    continue;
                }

                int position = ResolveIndex(pieces[0], vertices.Count);
                int uv = pieces.Length > 1 && pieces[1].Length > 0 ? ResolveIndex(pieces[1], uvs.Count) : -1;
                int normal = pieces.Length > 2 && pieces[2].Length > 0 ? ResolveIndex(pieces[2], normals.Count) : -1;
                // uv and normal are -1 when absent, which passes these upper-bound checks.
                if (position < 0 || position >= vertices.Count || uv >= uvs.Count || normal >= normals.Count)
                {
                    continue;
                }

                var key = new VertexKey(position, uv, normal);
                int localIndex;
                if (!group.VertexLookup.TryGetValue(key, out localIndex))
                {
                    localIndex = group.Vertices.Count;
                    group.VertexLookup.Add(key, localIndex);
                    group.Vertices.Add(vertices[position]);
                    // Absent data is padded with zero vectors so Vertices, UVs and Normals keep
                    // the same length and share indices.
                    group.UVs.Add(uv >= 0 ? uvs[uv] : Vector2.zero);
                    if (normal >= 0)
                    {
                        group.Normals.Add(normals[normal]);
                    }
                    else
                    {
                        group.Normals.Add(Vector3.zero);
                        group.HasCompleteNormals = false;
                    }
                }
                indices.Add(localIndex);
            }

            // Fans out from the first corner: n corners give n-2 triangles, so a quad a b c d
            // becomes (a, b, c) and (a, c, d); fewer than three surviving corners add nothing.
            for (int triangle = 1; triangle + 1 < indices.Count; triangle++)
            {
                group.Triangles.Add(indices[0]);
                group.Triangles.Add(indices[triangle]);
                group.Triangles.Add(indices[triangle + 1]);
            }
        }

        /// <summary>
        /// OBJ indices start at 1, and negatives count back from the end of the list read so far.
        /// With 10 entries, '3' gives 2 and '-1' gives 9; '0' gives 10, which AddFace rejects as
        /// out of range. Non-numeric text makes int.Parse throw.
        /// </summary>
        private static int ResolveIndex(string text, int count)
        {
            int value = int.Parse(text, CultureInfo.InvariantCulture);
            return value > 0 ? value - 1 : count + value;
        }

        /// <summary>
        /// Creates a fresh material for a name, using the MTL diffuse color and texture when known
        /// and white otherwise. The texture is the map_Kd file relative to the OBJ folder if it
        /// exists, else the fallback skin; a decode failure or the no-texture case is reported
        /// through warning when one is given.
        /// </summary>
        private static Material BuildMaterial(
            string name,
            Dictionary<string, MaterialInfo> infos,
            string directory,
            string skinPath,
            Action<string> warning)
        {
            MaterialInfo info;
            infos.TryGetValue(name, out info);

            // Shader.Find returns null for shaders that are missing or not included in a build, so
            // this tries Standard, then URP Lit, then an unlit textured shader.
            Shader shader = Shader.Find("Standard");
            if (shader == null)
            {
                shader = Shader.Find("Universal Render Pipeline/Lit");
            }
            if (shader == null)
            {
                shader = Shader.Find("Unlit/Texture");
            }
            if (shader == null)
            {
                throw new InvalidOperationException("No compatible shader for Creeper model.");
            }

            var material = new Material(shader);
            material.name = "CreeperRunner_" + SafeName(name);
            Color diffuse = info != null ? info.Diffuse : Color.white;
            // Property names differ between pipelines, so both the built-in and URP color and
            // texture slots are set when present.
            if (material.HasProperty("_Color")) material.SetColor("_Color", diffuse);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", diffuse);

            string texturePath = null;
            if (info != null && !string.IsNullOrEmpty(info.DiffuseTexture))
            {
                string combined = Path.Combine(directory, info.DiffuseTexture);
                if (File.Exists(combined))
                {
                    texturePath = combined;
                }
            }
            if (texturePath == null && !string.IsNullOrEmpty(skinPath) && File.Exists(skinPath))
            {
                texturePath = skinPath;
            }

            if (!string.IsNullOrEmpty(texturePath))
            {
                byte[] bytes = File.ReadAllBytes(texturePath);
                // LoadImage resizes this 2x2 placeholder to the image size, and its true argument
                // drops the CPU copy afterwards, so scripts cannot read the pixels back.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
                if (ImageConversion.LoadImage(texture, bytes, true))
                {
                    texture.name = "CreeperSkin";
                    // Point filtering keeps each texel a sharp square when magnified.
                    texture.filterMode = FilterMode.Point;
                    texture.wrapMode = TextureWrapMode.Repeat;
                    if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
                    if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
                }
                else
                {
                    UnityEngine.Object.Destroy(texture);
                    if (warning != null) warning("Could not decode Creeper skin: " + texturePath);
                }
            }
            else if (warning != null)
            {
                warning("No MTL texture or fallback texture was available for animated material " + name + "; using its exported diffuse color.");
            }

            // Switches to cutout: with _Cutoff at 0.35, pixels whose alpha is below 0.35 are
            // discarded. On the Standard shader _Mode 1 is Cutout, and the keyword and AlphaTest
            // render queue are set directly because changing _Mode from a script does not update
            // them.
            if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 1f);
            if (material.HasProperty("_Cutoff")) material.SetFloat("_Cutoff", 0.35f);
            if (material.HasProperty("_AlphaClip")) material.SetFloat("_AlphaClip", 1f);
            material.EnableKeyword("_ALPHATEST_ON");
            material.DisableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            material.renderQueue = (int)RenderQueue.AlphaTest;
            return material;
        }

        /// <summary>
        /// Fills infos from one MTL file and does nothing when the file is missing. Lines before
        /// the first newmtl are ignored, a repeated newmtl name replaces the earlier record, and
        /// the keyword is whatever precedes the first space or tab. Malformed numbers make
        /// ParseFloat throw.
        /// </summary>
        private static void ReadMaterialLibrary(string path, Dictionary<string, MaterialInfo> infos)
        {
            if (!File.Exists(path))
            {
                return;
            }

            MaterialInfo current = null;
            foreach (string rawLine in File.ReadLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                int split = line.IndexOfAny(new[] { ' ', '\t' });
                string keyword = split >= 0 ? line.Substring(0, split) : line;
                string value = split >= 0 ? line.Substring(split).Trim() : string.Empty;

                if (keyword == "newmtl")
                {
                    current = new MaterialInfo();
                    infos[value] = current;
                }
                else if (current != null && keyword == "Kd")
                {
                    string[] rgb = value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (rgb.Length >= 3)
                    {
                        // Alpha comes from the opacity seen so far, so d or Tr may appear before
                        // or after Kd.
                        current.Diffuse = new Color(ParseFloat(rgb[0]), ParseFloat(rgb[1]), ParseFloat(rgb[2]), current.Opacity);
                    }
                }
                else if (current != null && keyword == "d")
                {
                    current.Opacity = Mathf.Clamp01(ParseFloat(value));
                    current.Diffuse.a = current.Opacity;
                }
                else if (current != null && keyword == "Tr")
                {
                    // Tr is the inverse of d: Tr 0.25 gives opacity 0.75.
                    current.Opacity = 1f - Mathf.Clamp01(ParseFloat(value));
                    current.Diffuse.a = current.Opacity;
                }
                else if (current != null && keyword == "map_Kd")
                {
                    current.DiffuseTexture = ParseMapPath(value);
                }
            }
        }

        /// <summary>
        /// Extracts the file name from a map_Kd value. Text between the first and last double quote
        /// wins outright. Otherwise leading option tokens are skipped with their arguments, which
        /// are consumed only while numeric or on/off. For '-clamp on -s 2 2 skin.png', -clamp takes
        /// 'on', -s takes '2' and '2' and stops at 'skin.png', which is returned. If nothing but
        /// options remains, the whole trimmed value is returned.
        /// </summary>
        private static string ParseMapPath(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            value = value.Trim();
            int start = value.IndexOf('"');
            if (start >= 0)
            {
                int end = value.LastIndexOf('"');
                if (end > start)
                {
                    return value.Substring(start + 1, end - start - 1).Trim();
                }
            }

            if (value.StartsWith("-", StringComparison.Ordinal))
            {
                string[] pieces = value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                int index = 0;
                while (index < pieces.Length && pieces[index].StartsWith("-", StringComparison.Ordinal))
                {
                    string option = pieces[index++];
                    // Argument counts for known options; any other option is taken to have none.
                    int arguments = option == "-mm" ? 2
                        : (option == "-o" || option == "-s" || option == "-t") ? 3
                        : (option == "-clamp" || option == "-blendu" || option == "-blendv" || option == "-cc" || option == "-texres") ? 1
                        : 0;
                    for (int i = 0; i < arguments && index < pieces.Length; i++, index++)
                    {
                        float ignored;
                        if (!float.TryParse(pieces[index], NumberStyles.Float, CultureInfo.InvariantCulture, out ignored) &&
                            pieces[index] != "on" && pieces[index] != "off")
                        {
                            // Leaves index on the non-numeric token so the outer loop treats it as
                            // a new option or the start of the file name.
                            break;
                        }
                    }
                }
                if (index < pieces.Length)
                {
                    // Rejoins the remaining pieces with single spaces, so names containing spaces
                    // survive, though runs of whitespace collapse to one.
                    return string.Join(" ", pieces, index, pieces.Length - index).Trim().Trim('"');
                }
            }

            return value.Trim().Trim('"');
        }

        /// <summary>
        /// Invariant culture makes '.' the decimal separator whatever the machine's locale;
        /// unparseable text throws FormatException.
        /// </summary>
        private static float ParseFloat(string value)
        {
            return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Replaces every character that is not a letter, digit or underscore with '_', so
        /// 'Skin.001' becomes 'Skin_001'; null or empty gives 'material'.
        /// </summary>
        private static string SafeName(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "material";
            }

            char[] chars = value.ToCharArray();
            for (int index = 0; index < chars.Length; index++)
            {
                if (!char.IsLetterOrDigit(chars[index]) && chars[index] != '_')
                {
                    chars[index] = '_';
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// One MTL entry; the defaults make an unknown or partly described material opaque white
        /// with no texture.
        /// </summary>
        private sealed class MaterialInfo
        {
            public Color Diffuse = Color.white;
            public float Opacity = 1f;
            public string DiffuseTexture;
        }

        /// <summary>
        /// Mesh data for one material name. Vertices, UVs and Normals are parallel lists addressed
        /// by the local indices in Triangles and VertexLookup; HasCompleteNormals turns false once
        /// any vertex lacks a file normal and never turns back.
        /// </summary>
        private sealed class MeshGroup
        {
            public readonly string MaterialName;
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<Vector2> UVs = new List<Vector2>();
            public readonly List<Vector3> Normals = new List<Vector3>();
            public readonly List<int> Triangles = new List<int>();
            public readonly Dictionary<VertexKey, int> VertexLookup = new Dictionary<VertexKey, int>();
            public bool HasCompleteNormals = true;

            public MeshGroup(string materialName)
            {
                MaterialName = materialName;
            }
        }

        /// <summary>
        /// Identity of a face corner by its resolved position, uv and normal indices, with -1 for
        /// an absent uv or normal.
        /// </summary>
        private struct VertexKey : IEquatable<VertexKey>
        {
            public readonly int Position;
            public readonly int UV;
            public readonly int Normal;

            public VertexKey(int position, int uv, int normal)
            {
                Position = position;
                UV = uv;
                Normal = normal;
            }

            public bool Equals(VertexKey other)
            {
                return Position == other.Position && UV == other.UV && Normal == other.Normal;
            }

            public override bool Equals(object obj)
            {
                return obj is VertexKey && Equals((VertexKey)obj);
            }

            /// <summary>
            /// Mixes the three fields with multiplier 397; unchecked lets the multiplication wrap
            /// on overflow instead of throwing in checked builds.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = Position;
                    hash = (hash * 397) ^ UV;
                    hash = (hash * 397) ^ Normal;
                    return hash;
                }
            }
        }
    }
}
