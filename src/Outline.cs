/*
 * Highlights a character with an outline and, where set, an emission glow. The outline is built
 * from inflated copies of its skinned meshes, drawn in one flat colour with front faces culled, so
 * only a rim shows past the body. Apply always clears the previous state, then builds new hulls
 * and the glow. Refresh rebuilds only when thickness or glow change. Remove destroys the hulls and
 * meshes this instance made and resets the glow. One material is shared by every hull of an
 * instance, so a colour change updates them all at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RevengeDeath;

public class Outline
{
    private const string Hull = "RevengeOutline";
    private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
    private readonly List<GameObject> m_hulls = new List<GameObject>();
    private readonly List<Mesh> m_meshes = new List<Mesh>();
    private Color m_color;
    private float m_thickness;
    private Color m_glow;
    private Character m_target;
    private string m_label;
    /// <summary>
    /// The object whose emission was changed, kept so Remove can reset it even after m_target is
    /// cleared.
    /// </summary>
    private GameObject m_glowTarget;
    private Material m_material;

    public void Apply(Character target, string label, Color color, float thickness, Color glow, bool log = true)
    {
        // Remove clears m_target, so the fields are stored after it. A null target leaves Refresh
        // doing nothing.
        Remove();
        m_target = target;
        m_label = label;
        m_color = color;
        m_thickness = thickness;
        m_glow = glow;
        if (target == null)
        {
            return;
        }

        // A thickness of zero or less skips hulls entirely, and only a non-black glow is applied.
        int added = 0;
        if (thickness > 0f)
        {
            added = TryAddHulls(target);
            if (added > 0)
            {
                if (log)
                {
                    Plugin.Log.LogInfo(string.Format("[RevengeDeath] Outline added to {0} ({1} mesh(es))", label, added));
                }
            }
            else if (glow == Color.black)
            {
                glow = color * 0.8f;
                if (log)
                {
                    Plugin.Log.LogInfo("[RevengeDeath] Outline not possible for " + label + ", using a glow instead");
                }
            }
        }
        if (glow != Color.black)
        {
            MaterialMan.instance.SetValue(target.gameObject, EmissionId, glow, true);
            m_glowTarget = target.gameObject;
        }
    }

    public void Refresh(Color color, float thickness, Color glow)
    {
        if (m_target == null)
        {
            return;
        }
        // Thickness or glow changes need new hulls or emission, so the outline is fully rebuilt
        // without logging. A colour-only change just recolours the shared material.
        if (thickness != m_thickness || glow != m_glow)
        {
            Apply(m_target, m_label, color, thickness, glow, false);
            return;
        }
        if (color != m_color)
        {
            m_color = color;
            if (m_material != null)
            {
                m_material.color = color;
            }
        }
    }

    public void Remove()
    {
        m_target = null;
        foreach (var hull in m_hulls)
        {
            if (hull != null)
            {
                Object.Destroy(hull);
            }
        }
        foreach (var mesh in m_meshes)
        {
            if (mesh != null)
            {
                Object.Destroy(mesh); // hull meshes are ours, never shared
            }
        }
        m_hulls.Clear();
        m_meshes.Clear();
        if (m_glowTarget != null)
        {
            MaterialMan.instance.ResetValue(m_glowTarget, EmissionId);
        }
        m_glowTarget = null;
    }

    private int TryAddHulls(Character target)
    {
        Material material = GetMaterial();
        if (material == null)
        {
            return 0;
        }

        // Renderers already on LOD0, and those appearing only on a distant LOD level.
        HashSet<Renderer> onlyFar = new HashSet<Renderer>();
        LODGroup lods = target.GetComponentInChildren<LODGroup>();
        if (lods != null)
        {
            LOD[] levels = lods.GetLODs();
            HashSet<Renderer> close = new HashSet<Renderer>(levels.Length > 0 ? levels[0].renderers : new Renderer[0]);
            for (int i = 1; i < levels.Length; i++)
            {
                foreach (Renderer r in levels[i].renderers)
                {
                    if (r != null && !close.Contains(r))
                    {
                        onlyFar.Add(r);
                    }
                }
            }
        }

        int count = 0;
        foreach (SkinnedMeshRenderer source in target.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            // Hull objects carry the Hull name, so an existing hull is never outlined again.
            if (!source.enabled || onlyFar.Contains(source) || source.gameObject.name == Hull)
            {
                continue;
            }
            Mesh mesh = source.sharedMesh;
            // Vertices can only be read from readable meshes, and each vertex needs its own
            // normal.
            if (mesh == null || !mesh.isReadable)
            {
                continue;
            }
            Vector3[] vertices = mesh.vertices;
            Vector3[] normals = mesh.normals;
            if (vertices.Length == 0 || normals.Length != vertices.Length)
            {
                continue;
            }
            float meshSize = mesh.bounds.size.magnitude;
            float worldSize = source.bounds.size.magnitude;
            if (meshSize <= 0f || worldSize <= 0f)
            {
                continue;
            }

            // Thickness is in world metres: push vertices along their own normals, in mesh space.
            float offset = m_thickness * meshSize / worldSize;
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] += normals[i] * offset;
            }
            // A copy gets the pushed vertices, so the source mesh keeps its own.
            Mesh hullMesh = Object.Instantiate(mesh);
            hullMesh.vertices = vertices;
            m_meshes.Add(hullMesh);

            GameObject holder = new GameObject(Hull);
            // The holder copies the source's parent and local transform. Sharing its bones and
            // root bone makes the hull deform with the same skeleton.
            holder.transform.SetParent(source.transform.parent, false);
            holder.transform.localPosition = source.transform.localPosition;
            holder.transform.localRotation = source.transform.localRotation;
            holder.transform.localScale = source.transform.localScale;

            SkinnedMeshRenderer hull = holder.AddComponent<SkinnedMeshRenderer>();
            hull.sharedMesh = hullMesh;
            hull.bones = source.bones;
            hull.rootBone = source.rootBone;
            hull.localBounds = source.localBounds;
            hull.updateWhenOffscreen = source.updateWhenOffscreen;
            // Shadows are off so the hull does not cast a second, larger shadow.
            hull.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            hull.receiveShadows = false;
            var materials = new Material[hullMesh.subMeshCount];
            for (int i = 0; i < materials.Length; i++)
            {
                // Every submesh slot gets the same outline material.
                materials[i] = material;
            }
            hull.sharedMaterials = materials;
            m_hulls.Add(holder);
            count++;
        }
        return count;
    }

    private Material GetMaterial()
    {
        if (m_material != null)
        {
            // Later calls reuse the material but bring its colour up to date.
            m_material.color = m_color;
            return m_material;
        }
        Shader shader = Shader.Find("Hidden/Internal-Colored");
        if (shader == null)
        {
            return null;
        }
        m_material = new Material(shader) { color = m_color };
        // Culling front faces leaves only the inner back faces of the inflated hull visible, which
        // appear as a rim around the body. Blend One/Zero makes it opaque.
        m_material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Front);
        m_material.SetInt("_ZWrite", 1);
        m_material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
        m_material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
        m_material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
        return m_material;
    }
}
