using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Collections;
using Unity.Jobs;
using Unity.Burst;
using Unity.Mathematics;
using static Unity.Mathematics.math;

using cysario.unity.combinedmesh.utilities;

namespace cysario.unity.combinedmesh
{
using cysario.unity.combinedmesh.utilities; // inside the namespace, so Progress<T> is this one, not System.Progress<T>
using math = Unity.Mathematics.math; // else `math` is the namespace cysario.unity.math of this assembly
/// <summary>
/// Combined mesh whose node list keeps the source hierarchy. Node 0 is the top node. Its first
/// child is the "empty branch", which mirrors every source object. Each further child k+1 is the
/// branch for material k and holds only the objects, plus their ancestors, that draw with that
/// material. The mesh has one sub mesh per material, in the same order as the renderer's materials.
/// </summary>
public class OptimizedCombinedMesh : CombinedMesh
{
	/// <summary>
	/// Shared read-only placeholder for nodes without sub meshes. Callers replace it with a new
	/// list before adding, because adding to it would change every node that shares it.
	/// </summary>
	static readonly List<int> EMPTY_LIST = new(); // prevent allocating garbage on empty lists

	// Events
	public Action BeforeImmaculate;
	public Action AfterImmaculate;

	// cache data
	public enum ChangeType { Clone, Split, Uncombine, } ;
	public struct ChangeStatus
	{
		public ChangeType type;
		public List<OptimizedCombinedMesh> created;
	};
	public Action<ChangeStatus> OnChange;
	public Action BeforeClose;

	/// <summary>
	/// Replaces the whole state. Root is always index 0, and cached extras are dropped so
	/// ComputeNodeExtras has to run again on the new nodes.
	/// </summary>
	public void Fill(List<Node> nodes, List<SubMesh> subMeshes, Mesh mesh)
	{
		_rootId = 0;
		_nodes = nodes;
		_subMeshes = subMeshes;
		this.mesh = mesh;
		_extras = null;
	}

	// Import and combine
	static OptimizedCombinedMesh CreateCombined(GameObject go)
	{
		// An existing component is destroyed rather than reused, so no node list or mesh from an
		// earlier combine survives.
		OptimizedCombinedMesh comb = go.GetComponent<OptimizedCombinedMesh>();
		if (comb != null)
		{
			DestroyImmediate(comb);
		}
		comb = go.AddComponent<OptimizedCombinedMesh>();
		if (go.GetComponent<MeshFilter>() == null)
		{
			go.AddComponent<MeshFilter>();
		}
		if (go.GetComponent<MeshRenderer>() == null)
		{
			go.AddComponent<MeshRenderer>();
		}
		return comb;
	}
	
	/// <summary>
	/// Runs the whole coroutine at once. The dictionary maps each source GameObject instance id to
	/// the node index used as the node's new uid.
	/// </summary>
	public static (OptimizedCombinedMesh, Dictionary<int,int>) CombineAll(GameObject root)
	{
		return ExecuteCoroutine(() => CombineAllCoroutine(root));
	}
	/// <summary>
	/// With new_go null, the root object is emptied and reused as the combined object. Otherwise
	/// the root is destroyed and new_go receives the result.
	/// </summary>
	public static IEnumerator<Progress<(OptimizedCombinedMesh, Dictionary<int, int>)>> CombineAllCoroutine(GameObject root, GameObject new_go = null)
	{
		Progress<(OptimizedCombinedMesh, Dictionary<int, int>)> progress = new();

		// Save backup of original transforms before they are uncombined
		// inside CopyGameObjectHierarchy.
		IEnumerator<Progress<bool>> uncombine = UncombineHierarchyCoroutine(root);
		// Nested combined meshes are expanded first, so the copied hierarchy contains plain
		// objects only and no already-merged geometry.
		while (uncombine.MoveNext())
		{
			yield return progress.Update(uncombine.Current, "CombineAll - Copying hierarchy ...");
		}

		CopyGameObjectHierarchy(root,
			out List<Node> nodes, // a list of all nodes
			out int root_id, // root_node.id
			out List<Mesh> meshes, // a list of all meshes
			out List<List<int>> submeshes_materials, // a list of material ids
			out List<Material> materials); // a list of unique materials in the scene

		// Adjust nodes.uid to match the uid of the input game objects being combined.
		// This is needed so we can uncombine the object again.
		var uids = new Dictionary<int, int>(); // key = new node uid, value = old node uid 
		// After this pass a node's uid equals its index in nodes. The old instance id is kept only
		// in the returned map, which lets a caller relate the original objects to the new nodes.
		PreOrderTraversal(nodes, root_id,
		(input_node) => { uids[input_node.uid] = input_node.id; input_node.uid = input_node.id; });

		// Clear the hierarchy before importing
		if (new_go == null)
		{
			// Iterates backwards because destroying a child shifts the indices of the children
			// after it.
			for (int i = root.transform.childCount - 1; i >= 0; i--)
			{
				DestroyImmediate(root.transform.GetChild(i).gameObject);
			}
			if (root.TryGetComponent<MeshFilter>(out MeshFilter mf))
			{
				DestroyImmediate(mf);
			}
			if (root.TryGetComponent<MeshRenderer>(out MeshRenderer mr))
			{
				DestroyImmediate(mr);
			}
			new_go = root;
		}
		else
		{
			DestroyImmediate(root);
		}

		// Combine all submeshes with the same materials into the same larger mesh.
		IEnumerator<Progress<OptimizedCombinedMesh>> import =  ImportCoroutine(
			nodes, root_id, meshes, submeshes_materials, materials, new_go);
		while (import.MoveNext())
		{
			yield return progress.Update(import.Current, "CombineAll - Creating combinedmesh ...");
		}
		// The last yielded progress carries the finished component.
		OptimizedCombinedMesh new_comb = import.Current.Result;

		yield return progress.Complete((new_comb, uids));
	}

	// Creates a deep copy of a GameObject and all its behaviours' state
	internal static void CopyGameObjectHierarchy(
		GameObject root,
		out List<Node> out_nodes,
		out int out_root_id,
		out List<Mesh> out_meshes,
		out List<List<int>> out_submeshes_materials,
		out List<Material> out_materials)
	{
		// Flattens the hierarchy in pre-order, so a parent is always stored before its children
		// and its index is known when a child looks it up in nodeIds.
		bool GameObjectHasParent(GameObject go)
		{
			return go.transform.parent != null;
		}

		int GameObjectGetParentInstanceId(GameObject go)
		{
			return go.transform.parent.gameObject.GetInstanceID();
		}

		bool ignore_invisible = true; // flag to filter out nonvisible game objects

		if (root == null)
		{
			throw new ArgumentNullException();
		}
		out_nodes = new();
		out_meshes = new();
		out_submeshes_materials = new();
		out_materials = new();
		out_root_id = 0;

		Dictionary<int, int> materialIds = new(); // key = material instance id, value = id in out parameter materials
		Dictionary<int, int> nodeIds = new(); // key = node instance id, value = index on out parameter nodes

		// prime the nodeIds map with the root
		if (GameObjectHasParent(root))
		{
			// The root's own parent maps to -1, so the root becomes a top node even when it sits
			// inside a larger scene.
			nodeIds[GameObjectGetParentInstanceId(root)] = -1;
		}

		// traverse the hierarchy consuming the root and all its child game objects
		Stack<GameObject> stackGOs = new();
		stackGOs.Push(root);
		while (stackGOs.Count > 0)
		{
			GameObject currentGO = stackGOs.Pop();

			// process children first
			for (int iChild = currentGO.transform.childCount - 1;
				 iChild >= 0;
				 iChild--)
			{
				// Children are pushed in reverse so they are popped, and numbered, in their
				// transform order.
				stackGOs.Push(currentGO.transform.GetChild(iChild).gameObject);
			}

			// Get the mesh and any materials it might have
			Node node_data = new()
			{
				id = out_nodes.Count,
				parentId = (!GameObjectHasParent(currentGO) ? -1 :
					nodeIds[GameObjectGetParentInstanceId(currentGO)]),
				childrenIds = new(),
				transform = new(currentGO.transform),
				uid = currentGO.GetInstanceID(),
				name = currentGO.name,
				subMeshIds = EMPTY_LIST,
			};
			Mesh mesh = null;
			if (currentGO.TryGetComponent<MeshFilter>(out MeshFilter mf))
			{
				mesh = mf.sharedMesh;
			}
			// Meshes without positions are treated as meshless. The node is still kept so the
			// hierarchy stays intact.
			if (mesh != null && !mesh.HasVertexAttribute(VertexAttribute.Position))
			{
				mesh = null; // this mesh can't be processed
			}
			Material[] go_materials = null;
			if (currentGO.TryGetComponent<MeshRenderer>(out MeshRenderer mr))
			{
				go_materials = mr.sharedMaterials;
			}
			
			// A node gets a mesh entry only when it has both a mesh and a renderer. The entry list
			// then holds exactly one material id per sub mesh, with -1 for sub meshes that are
			// skipped.
			if (mesh != null && go_materials != null)
			{
				var submeshes_materials = new List<int>(mesh.subMeshCount);
				int maxMaterials = Math.Min(mesh.subMeshCount, go_materials.Length); 
				for (int i = 0; i < maxMaterials; i++)
				{
					Material material = go_materials[i];
					SubMeshDescriptor submesh_desc = mesh.GetSubMesh(i);

					// filter unsupported materials
					if (!ignore_invisible || material == null
						|| submesh_desc.topology != MeshTopology.Triangles
						|| submesh_desc.indexCount <= 0) // skip this sub mesh
					{
						submeshes_materials.Add(-1);
						continue;
					}

					// Save material for later
					int mat_inst_id = material.GetInstanceID();
					// Materials are de-duplicated by instance id, so objects sharing a material
					// end up in the same combined sub mesh.
					if (!materialIds.ContainsKey(mat_inst_id))
					{
						materialIds[mat_inst_id] = out_materials.Count;
						out_materials.Add(material);
					}
					submeshes_materials.Add(materialIds[mat_inst_id]);
				}
				// Handle cases where there are more sub meshes than materials.
				for (int i = maxMaterials; i < mesh.subMeshCount; i++)
				{
					submeshes_materials.Add(-1);
				}

				// subMeshIds here holds a single index into out_meshes and
				// out_submeshes_materials, not sub mesh indices.
				node_data.subMeshIds =new List<int> { out_meshes.Count };
				out_meshes.Add(mesh);
				out_submeshes_materials.Add(submeshes_materials);
			}

			out_nodes.Add(node_data);
			nodeIds[currentGO.GetInstanceID()] = node_data.id;
			if (node_data.parentId > -1)
			{
				out_nodes[node_data.parentId].childrenIds.Add(node_data.id);
			}
		}
	}

	/// <summary>
	/// Builds the combined layout: top node, then the empty branch, then one branch per material.
	/// Vertices are written relative to the source root, and the root's local transform is moved
	/// onto the new GameObject.
	/// </summary>
	public static IEnumerator<Progress<OptimizedCombinedMesh>> ImportCoroutine(
			List<Node> input_nodes,
			int input_root_id,
			List<Mesh> input_meshes,
			List<List<int>> input_submeshes_materials,
			List<Material> input_materials,
			GameObject new_go = null)
	{
		Progress<OptimizedCombinedMesh> progress = new();

		// Initialize empty combined mesh
		if (new_go == null)
		{
			new_go = new();
		}
		new_go.name = input_nodes[input_root_id].name;
		OptimizedCombinedMesh new_comb = CreateCombined(new_go);

		List<Node> new_nodes = new();
		List<SubMesh> new_submeshes = new();
		Mesh new_mesh = new();
		new_mesh.name = new_comb.name;

		// Create an empty root node
		Node input_root_node = input_nodes[input_root_id];
		// The top node gets id 0 and parent -1, which GetEmptyBranchNode and GetMaterialBranchNode
		// rely on.
		Node new_top_node = NodeEmpty(input_root_node.name, 0, -1);
		new_nodes.Add(new_top_node);

		{
			yield return progress.Update(0f / input_materials.Count, "Import - Creating hierarchy ...");
				
			// Create first branch node that contains the unique empty parents
			Node empty_branch = NodeEmpty("", new_nodes.Count, 0);
			new_nodes.Add(empty_branch);
			new_top_node.childrenIds.Add(empty_branch.id);

			// Recreate the unique empty parents hierarchy in the new tree.
			Dictionary<int, int> node_ids_map = new(input_nodes.Count);
			// Source parent -1, meaning the source root, maps to the branch node, so the source
			// root becomes the branch's first child.
			node_ids_map[-1] = empty_branch.id;
			PreOrderTraversal(input_nodes, input_root_id, (input_node) =>
			{
				// In the empty branch, subMeshIds lists material ids, one per kept sub mesh, in
				// sub mesh order. The uncombine code depends on this order to pair each entry with
				// the next sub mesh of that material.
				List<int> material_ids = null;
				if (input_node.subMeshIds.Count > 0)
				{
					int submesh_id = input_node.subMeshIds[0];
					List<int> materials = input_submeshes_materials[submesh_id];
					material_ids = new(materials.Count);
					for (int i = 0; i < materials.Count; i++)
					{
						int material_id = materials[i];
						if (material_id > -1)
						{
							material_ids.Add(material_id);
						}
					}
				}

				Node new_node = new()
				{
					uid = input_node.uid,
					id = new_nodes.Count,
					parentId = node_ids_map[input_node.parentId],
					childrenIds = new(),
					name = input_node.name,
					transform = input_node.transform,
					subMeshIds = material_ids ?? EMPTY_LIST,
				};
				new_nodes.Add(new_node);
				node_ids_map[input_node.id] = new_node.id;

				if (new_node.parentId != -1)
				{
					new_nodes[new_node.parentId].childrenIds.Add(new_node.id);
				}
			});
		}

		// allow transforming vertices w.r.t. the original root
		float4x4 root_node_inv_matrix = input_root_node.transform.matrix.inverse;
		float4x4[] input_node_global_transforms = ComputeGlobalTransform(input_nodes, input_root_id);

		// Create child nodes for each material
		List<SubMeshDescriptor> material_submeshes = new(); // descriptors on new mesh per material
		var job_scheduler = new ImportMeshDataJobScheduler(input_meshes.Count);
		// Running totals across all materials. Material k's geometry is therefore contiguous and
		// directly follows material k-1's. Example: with 300 indices for material 0, material 1
		// starts at index 300.
		int index_count = 0;
		int vertex_count = 0;
		{
			for (int material_id = 0; material_id < input_materials.Count; material_id++)
			{
				yield return progress.Update((1f + material_id) / input_materials.Count, $"Import - Creating hierarchy {1 + material_id} / {input_materials.Count} ...");

				// Create child node that contains all nodes with this material
				Node material_branch = NodeEmpty(input_materials[material_id].name, new_nodes.Count, 0);
				new_nodes.Add(material_branch);
				new_top_node.childrenIds.Add(material_branch.id);

				// Recreate the hierarchy in the new tree and add all nodes
				// that are the child node of an node with this material
				Dictionary<int, int> node_ids_map = new(input_nodes.Count);
				node_ids_map[-1] = material_branch.id;
				SubMeshDescriptor material_submesh = new()
				{
					indexStart = index_count,
					indexCount = 0,
					firstVertex = vertex_count,
					vertexCount = 0,
				};
				
				// Flag nodes that don't have this material
				bool[] unused = new bool[input_nodes.Count];
				PostOrderTraversal(input_nodes, input_root_id,
				(input_node) =>
				{
					bool children_unused = true;
					foreach (int child_id in input_node.childrenIds)
					{
						children_unused &= unused[child_id];
					}

					List<int> input_material_ids = EMPTY_LIST;
					if (input_node.subMeshIds.Count > 0)
					{
						input_material_ids = input_submeshes_materials[input_node.subMeshIds[0]];
					}
					bool me_unused = !input_material_ids.Contains(material_id);

					unused[input_node.id] = me_unused && children_unused;
				});

				// Pre-order keeps parents ahead of children, so node_ids_map already holds the
				// parent when a child is added.
				PreOrderTraversal(input_nodes, input_root_id,
				(input_node) =>
				{
					// ignore this node on this pass since it doesn't have this material
					if (unused[input_node.id])
					{
						return;
					}

					Node new_node = new()
					{
						uid = input_node.uid,
						id = new_nodes.Count,
						parentId = node_ids_map[input_node.parentId],
						childrenIds = new(),
						name = input_node.name,
						transform = input_node.transform,
						subMeshIds = EMPTY_LIST,
					};

					int input_mesh_id = -1;
					Mesh input_mesh = null; // default mesh for sub meshes
					List<int> input_node_material_ids = EMPTY_LIST;
					if (input_node.subMeshIds.Count > 0)
					{
						input_mesh_id = input_node.subMeshIds[0];
						input_mesh = input_meshes[input_mesh_id];
						input_node_material_ids = input_submeshes_materials[input_mesh_id];
					}
					// Nodes kept only as ancestors still get a node in this branch, but with no
					// sub meshes.
					if (input_mesh != null && input_node_material_ids.Count > 0)
					{
						new_node.subMeshIds = new List<int>();
						for (int input_submesh_id = 0; input_submesh_id < input_node_material_ids.Count; input_submesh_id++)
						{
							// Only include sub meshes with this material
							// The containing object still has to be included to preserve the hierarchy.
							if (input_node_material_ids[input_submesh_id] != material_id)
							{
								continue;
							}
							SubMeshDescriptor input_submesh = input_mesh.GetSubMesh(input_submesh_id);
							SubMesh new_submesh = new()
							{
								id = new_submeshes.Count,
								indexStart = index_count,
								indexCount = input_submesh.indexCount,
								vertexStart = vertex_count,
								vertexCount = input_submesh.vertexCount,
							};
							new_submeshes.Add(new_submesh);
							new_node.subMeshIds.Add(new_submesh.id);
							// One job entry per source sub mesh. The matrix moves vertices from
							// the node's local space into the root's space.
							job_scheduler.Schedule(input_mesh_id,
								input_submesh, new_submesh,
								math.mul(root_node_inv_matrix, input_node_global_transforms[input_node.id]));

							index_count += new_submesh.indexCount;
							vertex_count += new_submesh.vertexCount;
						}
					}

					new_nodes.Add(new_node);
					node_ids_map[input_node.id] = new_node.id;
					if (new_node.parentId != -1)
					{
						new_nodes[new_node.parentId].childrenIds.Add(new_node.id);
					}
				});

				material_submesh.indexCount = index_count - material_submesh.indexStart;
				material_submesh.vertexCount = vertex_count - material_submesh.firstVertex;
				material_submeshes.Add(material_submesh);
			}
		}

		// Create and combine all submeshes into the same large mesh per material
		ImportMeshDataJob job;
		{
			// allocate
			bool includeUV = input_meshes.Any(mesh => mesh.HasVertexAttribute(VertexAttribute.TexCoord0));
			Mesh.MeshDataArray new_data_array = CreateMeshData(index_count, vertex_count, includeUV);
			Mesh.MeshData new_data = new_data_array[0];
			// This read-only data must stay alive until the job completes and be disposed exactly
			// once.
			Mesh.MeshDataArray input_data_array = Mesh.AcquireReadOnlyMeshData(input_meshes);

			// fill arrays
			job = job_scheduler.CreateJob(input_data_array, new_data);

			// schedule work pool
			JobHandle job_handle = job.Schedule(job.schedules.Length, 1);

			// Yields before Complete so callers can show progress while the workers run.
			yield return progress.Update(1f, "Import - Combining meshes ...");

			job_handle.Complete(); // this may take a while ...

			// end job
			new_data.subMeshCount = material_submeshes.Count;
			for (int i = 0; i < material_submeshes.Count; i++)
			{
				// Bounds are skipped per sub mesh and computed once for the whole mesh after
				// apply.
				new_data.SetSubMesh(i, material_submeshes[i],
					MeshUpdateFlags.DontRecalculateBounds |
					MeshUpdateFlags.DontValidateIndices);
			}
			input_data_array.Dispose(); // must be disposed inside this function
			Mesh.ApplyAndDisposeWritableMeshData(new_data_array, new_mesh,
				MeshUpdateFlags.DontRecalculateBounds  |
				MeshUpdateFlags.DontValidateIndices);
		}

		// Fill combined mesh components
		job.Dispose();
		new_mesh.RecalculateBounds();
		new_comb.Fill(new_nodes, new_submeshes, new_mesh);
		new_comb.GetComponent<MeshFilter>().sharedMesh = new_comb.mesh;
		new_comb.GetComponent<MeshRenderer>().sharedMaterials = input_materials.ToArray();
		// Let new combined mesh inherate transform from root.
		new_comb.gameObject.transform.localPosition = input_root_node.transform.translation;
		new_comb.gameObject.transform.localRotation = input_root_node.transform.rotation;
		new_comb.gameObject.transform.localScale = input_root_node.transform.scale;

		yield return progress.Complete(new_comb);
	}

	// Uncombine

	public (int, List<OptimizedCombinedMesh>) Uncombine()
	{
		return ExecuteCoroutine(UncombineCoroutine);
	}

	// <summary>
	// Convert a combined mesh into an uncombined mesh
	// with a reconstructed childhood hierarchy.
	// </summary>
	public IEnumerator<Progress<(int, List<OptimizedCombinedMesh>)>> UncombineCoroutine()
	{
		Progress<(int, List<OptimizedCombinedMesh>)> progress = new();

		// Listeners run before the renderer and filter are removed, while the combined state is
		// still readable.
		BeforeImmaculate?.Invoke();
		BeforeClose?.Invoke();

		OptimizedCombinedMesh current_comb = this;
		GameObject current_go = current_comb.gameObject;
		Material[] current_materials = current_comb.GetComponent<MeshRenderer>().sharedMaterials;
		int current_material_count = current_materials.Length;
		Mesh current_mesh = current_comb.mesh;
		DestroyImmediate(current_comb.GetComponent<MeshFilter>());
		DestroyImmediate(current_comb.GetComponent<MeshRenderer>());

		// Create new game objects and combined mesh components
		// for the reconstructed hierarchy.
		Dictionary<int, GameObject> new_child_gos = new();
		Dictionary<int, OptimizedCombinedMesh> new_child_combs = new();
		Node current_empty_root_node;
		{
			// Collect nodes together by their parent node using node UIDs
			Dictionary<int, Node[]> current_child_nodes = new();
			// Slot 0 is the empty-branch node. Slot 1+m is the matching node in material branch m,
			// or null when that material is absent.
			Node[] current_root_nodes = new Node[1 + current_material_count]; // will recreate root node with only nodes having mesh
			Node current_root_node = current_comb._nodes[0];
			bool current_root_has_mesh = false;

			// First get the empty branch
			Node current_empty_branch_node = current_comb.GetEmptyBranchNode();
			// The first child of the empty branch node is the source root.
			current_empty_root_node = current_comb._nodes[current_empty_branch_node.childrenIds[0]]; // contains unique empty parent nodes
			current_root_nodes[0] = current_empty_root_node;

			// Create new GameObjects to contain new combined mesh
			foreach (int current_child_id in current_empty_root_node.childrenIds)
			{
				Node current_child_node = current_comb._nodes[current_child_id];
				// Children are keyed by uid, which every branch shares for the same source object.
				// This is how the material-branch copies are matched.
				current_child_nodes[current_child_node.uid] = new Node[1 + current_material_count];
				current_child_nodes[current_child_node.uid][0] = current_child_node;

				// Create a new game object with components for a combined mesh.
				GameObject new_child_go = new(current_child_node.name ?? "");
				new_child_go.transform.SetParent(current_comb.transform, false);
				new_child_go.transform.localPosition = current_child_node.transform.translation;
				new_child_go.transform.localRotation = current_child_node.transform.rotation;
				new_child_go.transform.localScale = current_child_node.transform.scale;
				new_child_gos[current_child_node.uid] = new_child_go;
			}

			// Sort all nodes into children nodes that have equal UIDs.
			for (int material_id = 0; material_id < current_material_count; material_id++)
			{
				Node material_branch_node = current_comb.GetMaterialBranchNode(material_id);
				Node current_material_root_node = current_comb._nodes[material_branch_node.childrenIds[0]];
				if (current_material_root_node.subMeshIds.Count > 0) // current root node has a mesh for this material
				{
					current_root_nodes[1 + material_id] = current_material_root_node; // only mesh nodes to current root node
					current_root_has_mesh = true;
				}
				
				// the first node is the top of this material group so this node is not a child node
				foreach (int child_node_id in current_material_root_node.childrenIds)
				{
					Node child_node = current_comb._nodes[child_node_id];
					// Assumes every child of a material root also exists in the empty branch with
					// the same uid. The empty branch mirrors all nodes, so the key is present.
					current_child_nodes[child_node.uid][1 + material_id] = child_node;
				}
			}

			if (current_root_has_mesh) // don't process meshless nodes
			{
				yield return progress.Update(0f, "Uncombine - Creating root mesh ...");

				Mesh new_root_mesh = new();
				new_root_mesh.name = current_comb.name;
				int index_count = 0, vertex_count = 0;
				MeshDataJob job = new();
				job.CreateInputArrays();
				int job_count = 0;

				List<int> current_root_submesh_ids = current_empty_root_node.subMeshIds;
				var material_submesh_ids = new int[current_material_count];
				// subMeshIds on an empty-branch node are material ids. The counter per material
				// selects the next sub mesh of that material node, in the same order as during
				// import.
				foreach (int current_material_id in current_root_submesh_ids)
				{
					Node current_material_node = current_root_nodes[1 + current_material_id];
					if (current_material_node == null)
					{
						continue;
					}

					int sub_mesh_id = current_material_node.subMeshIds[material_submesh_ids[current_material_id]++];
					SubMesh current_submesh = current_comb._subMeshes[sub_mesh_id];
					SubMeshDescriptor new_submesh_descriptor = new()
					{
						indexStart = index_count,
						indexCount = current_submesh.indexCount,
						firstVertex = vertex_count,
						vertexCount = current_submesh.vertexCount,
					};
					// Identity transform: the root's geometry is already in the combined object's
					// space, which is the root's space.
					job.Add(0, current_submesh, 0, new_submesh_descriptor,
						float4x4.identity);

					job_count++;
					index_count += new_submesh_descriptor.indexCount;
					vertex_count += new_submesh_descriptor.vertexCount;
				}

				// create arrays
				bool includeUV = current_mesh.HasVertexAttribute(VertexAttribute.TexCoord0);
				Mesh.MeshDataArray new_data_array = CreateMeshData(index_count, vertex_count, includeUV);
				Mesh.MeshData new_data = new_data_array[0];

				// fill arrays
				job.outputDataArray = new_data_array;
				job.inputDataArray = Mesh.AcquireReadOnlyMeshData(current_mesh);
				job.PrepareJob(job_count);

				// schedule work pool
				JobHandle job_handle = job.Schedule(job_count, 1);
				job_handle.Complete(); // this may take a while...

				// end job
				new_data.subMeshCount = job.outputSubmeshes.Length;
				for (int i = 0; i < job.outputSubmeshes.Length; i++)
				{
					new_data.SetSubMesh(i, job.outputSubmeshes[i],
						MeshUpdateFlags.DontRecalculateBounds |
						MeshUpdateFlags.DontValidateIndices);
				}
	
				Mesh.ApplyAndDisposeWritableMeshData(new_data_array, new_root_mesh,
						MeshUpdateFlags.DontRecalculateBounds |
						MeshUpdateFlags.DontValidateIndices);
				new_root_mesh.RecalculateBounds();

				job.inputDataArray.Dispose();
				job.Dispose();

				// Create combined mesh components on new GameObject
				current_go.AddComponent<MeshFilter>().sharedMesh = new_root_mesh;
				// Material order follows the root's material id list, matching the sub mesh order
				// written above.
				current_go.AddComponent<MeshRenderer>().sharedMaterials =
					current_root_submesh_ids.ConvertAll(material_id => current_materials[material_id]).ToArray();
			}
			
			// Create childs
			int child_count = 0;
			foreach (Node[] child in current_child_nodes.Values)
			{
				yield return progress.Update((float)child_count / current_child_nodes.Count,
					$"Uncombine - Creating children {child_count} / {current_child_nodes.Count} ...");

				Node child_node = child[0];
				GameObject new_child_go = new_child_gos[child_node.uid];
				OptimizedCombinedMesh new_comb = CreateCombined(new_child_go);
				new_child_combs[child_node.uid] = new_comb;

				// Create a new mesh for this game object
				// Uncombinings sub-meshes with the same material will be combined
				// to the same sub mesh.
				Composer composer = new(current_comb, current_materials);
				composer.StartBranch(-1); // corresponds to the empty branch
				PreOrderTraversal(current_comb._nodes, child_node.id,
				(current_node) =>
				{
					composer.AddEmptyNode(current_node);
				});
				for (int material_id = 0; material_id < current_material_count; material_id++)
				{
					Node mesh_node = child[1 + material_id];
					if (mesh_node != null) // only mesh nodes
					{
						composer.StartBranch(material_id);
						PreOrderTraversal(current_comb._nodes, mesh_node.id,
						(current_mesh_node) =>
						{
							// Maps geometry from the combined object's space into the new child
							// object's space, through world space.
							composer.AddNode(current_mesh_node,
								new_comb.transform.worldToLocalMatrix *
								current_comb.transform.localToWorldMatrix);
						});
					}
				}
				composer.Build(new_comb);
				child_count++;
			}
		}
	
		// Notify listeners
		var children = current_empty_root_node.childrenIds
			.ConvertAll(current_empty_child_id => current_comb._nodes[current_empty_child_id])
			.ConvertAll(empty_child_node => empty_child_node.uid)
			.ConvertAll(child_uid => new_child_combs[child_uid]);
		OnChange?.Invoke(new ChangeStatus{ type = ChangeType.Uncombine, created = children });

		// The component is destroyed only after listeners have been given the new children.
		DestroyImmediate(current_comb);

		yield return progress.Complete((current_empty_root_node.uid, children));
	}

	/// <summary>
	/// Expands the combined mesh into one GameObject per source node, each with its own mesh. The
	/// combined object itself becomes the root. Returns new objects keyed by node uid.
	/// </summary>
	public Dictionary<int, GameObject> UncombineAll()
	{
		return ExecuteCoroutine(UncombineAllCoroutine);
	}
	public IEnumerator<Progress<Dictionary<int, GameObject>>> UncombineAllCoroutine()
	{
		BeforeImmaculate?.Invoke();
		BeforeClose?.Invoke();

		Progress<Dictionary<int, GameObject>> progress = new();

		// Total for progress only: every node except the top node and the empty branch node.
		int unique_node_count = UniqueNodeCount();

		// List of new game objects, key = uid, value = new game object
		Dictionary<int, GameObject> uids = new();

		GameObject current_go = gameObject;
		Material[] current_materials = GetComponent<MeshRenderer>().sharedMaterials;
		int material_count = current_materials.Length;
		DestroyImmediate(GetComponent<MeshRenderer>());
		DestroyImmediate(GetComponent<MeshFilter>());

		// The iterator walks the empty branch in pre-order and returns, for each node, its
		// counterparts in every material branch.
		Iterator iterator = new(this);
		Node[] current_nodes = iterator.Next();
		int node_count = 0;

		// First get the empty branch
		Node current_empty_branch_node = GetEmptyBranchNode();
		Node current_empty_root_node = _nodes[current_empty_branch_node.childrenIds[0]];
		// Global transforms relative to the source root. Their inverse brings root-space vertices
		// back to each node's local space.
		float4x4[] node_global_transforms = ComputeGlobalTransform(_nodes, current_empty_root_node.id);

		MeshDataJob job = new();
		job.CreateInputArrays();
		int job_count = 0;
		List<Mesh> new_meshes = new();
		List<Tuple<int, int>> new_meshes_attribs = new(); // on each mesh: vertex count, index count
		List<Tuple<int, int>> new_meshes_submeshes = new(); // on each mesh: number of starting ndex, total submeshes
		Matrix4x4 root_node_transform = current_empty_root_node.transform.matrix;
		while (current_nodes != null)
		{
			yield return progress.Update((float)node_count / unique_node_count,
				$"UncombineAll - Uncombining node {node_count} / {unique_node_count} ...");

			// Create a new game object or using the original root node
			GameObject new_go = null;
			Node current_object_node = current_nodes[0];
			if (current_object_node.id == current_empty_root_node.id)
			{
				new_go = current_go;
			}
			else
			{
				// Parents come before children in the iteration, so uids already holds the
				// parent's new GameObject.
				new_go = new(current_object_node.name);
				Node parent_node = _nodes[current_object_node.parentId];
				new_go.transform.parent = uids[parent_node.uid].transform;
				new_go.transform.localPosition = current_object_node.transform.translation;
				new_go.transform.localRotation = current_object_node.transform.rotation;
				new_go.transform.localScale = current_object_node.transform.scale;
			}

			if (current_object_node.subMeshIds.Count > 0)
			{
				int index_count = 0, vertex_count = 0;
				int[] material_submesh_ids = new int[material_count];
				// Records where this object's job entries start and how many there are. The sub
				// mesh descriptors are copied from the job lists after it completes.
				new_meshes_submeshes.Add(new Tuple<int, int>(job_count, current_object_node.subMeshIds.Count));
				foreach (var current_material_id in current_object_node.subMeshIds)
				{
					Node material_node = current_nodes[1 + current_material_id];
					// Same pairing as the import: the nth entry for a material takes that material
					// node's nth sub mesh.
					int sub_mesh_id = material_node.subMeshIds[material_submesh_ids[current_material_id]++];
					var current_submesh = _subMeshes[sub_mesh_id];
					
					var new_submesh_descriptor = new SubMeshDescriptor()
					{
						indexStart = index_count,
						indexCount = current_submesh.indexCount,
						firstVertex = vertex_count,
						vertexCount = current_submesh.vertexCount,
					};
					
					// Output mesh index equals this object's position in new_meshes, which matches
					// its entry in the MeshDataArray created below.
					job.Add(0, current_submesh, new_meshes.Count, new_submesh_descriptor,
						math.mul(math.inverse(node_global_transforms[current_object_node.id]),
							root_node_transform));
					job_count++;
					index_count += new_submesh_descriptor.indexCount;
					vertex_count += new_submesh_descriptor.vertexCount;
				}
				// Stored as (index count, vertex count). CreateMeshData reads Item1 as indices and
				// Item2 as vertices.
				new_meshes_attribs.Add(new Tuple<int, int>(index_count, vertex_count));
	
				// Rebuild mesh
				Mesh new_mesh = new();
				new_mesh.name = current_object_node.name;
				new_go.AddComponent<MeshFilter>().sharedMesh = new_mesh;
				new_go.AddComponent<MeshRenderer>().sharedMaterials =
					current_object_node.subMeshIds.ConvertAll(material_id =>
						current_materials[material_id]).ToArray();

				new_meshes.Add(new_mesh); // will fill out mesh later via jobs
			}
			uids[current_object_node.uid] = new_go;

			node_count++;
			current_nodes = iterator.Next();
		}

		// Create arrays
		job.inputDataArray = Mesh.AcquireReadOnlyMeshData(mesh);
		bool includeUV = mesh.HasVertexAttribute(VertexAttribute.TexCoord0);
		job.outputDataArray = CreateMeshData(new_meshes_attribs, includeUV);
		job.PrepareJob(job_count);

		// schedule work pool
		JobHandle job_handle = job.Schedule(job_count, 8);
		
		yield return progress.Update(1f, $"UncombineAll - Uncombining meshes ...");

		job_handle.Complete(); // this may take a while ...
		for (int i = 0; i < new_meshes_submeshes.Count; i++)
		{
			Mesh.MeshData new_data = job.outputDataArray[i];
			int start_id = new_meshes_submeshes[i].Item1;
			int count = new_meshes_submeshes[i].Item2;
			new_data.subMeshCount = count;
			for (int j = 0; j < count; j++)
			{
				SubMeshDescriptor submesh_desc = job.outputSubmeshes[start_id + j];
				new_data.SetSubMesh(j, submesh_desc,
					MeshUpdateFlags.DontRecalculateBounds |
					MeshUpdateFlags.DontValidateIndices);
			}
		}

		// Arrays are applied to meshes by position, so new_meshes must stay in the same order as
		// new_meshes_attribs.
		Mesh.ApplyAndDisposeWritableMeshData(job.outputDataArray, new_meshes,
						MeshUpdateFlags.DontRecalculateBounds |
						MeshUpdateFlags.DontValidateIndices);

		foreach (Mesh new_mesh in new_meshes)
		{
			new_mesh.RecalculateBounds();
		}

		job.inputDataArray.Dispose();
		job.Dispose();

		DestroyImmediate(this);

		yield return progress.Complete(uids);
	}

	public static void UncombineHierarchy(GameObject root)
	{
		ExecuteCoroutine(() => UncombineHierarchyCoroutine(root));
	}
	/// <summary>
	/// Expands every combined mesh under root, children before parents. An expanded parent then
	/// adds no combined meshes that would still need visiting.
	/// </summary>
	public static IEnumerator<Progress<bool>> UncombineHierarchyCoroutine(GameObject root)
	{
		Progress<bool> progress = new();

		// Find all optimized combined mesh components and expand them to separate game objects.
		var comb_children = root.GetComponentsInChildren<OptimizedCombinedMesh>();
		int total_expands = comb_children.Length;
		int expand_count = 0;

		// Traverse game objects in depth first search.
		Stack<GameObject> s = new();
		s.Push(root);
		while (s.Count > 0)
		{
			GameObject current_go = s.Pop();

			// Process children before parents.
			if (current_go.transform.childCount > 0)
			{
				for (int i = current_go.transform.childCount - 1; i >= 0; i--)
				{
					s.Push(current_go.transform.GetChild(i).gameObject);
				}
			}

			// Uncombine combined meshes
			OptimizedCombinedMesh comb = current_go.GetComponent<OptimizedCombinedMesh>();
			if (comb != null)
			{
				IEnumerator<Progress<Dictionary<int,GameObject>>> uncombineall = comb.UncombineAllCoroutine();
				while (uncombineall.MoveNext())
				{
					// Overall progress: each finished expansion counts as 1, plus the fraction of
					// the current one.
					yield return progress.Update((expand_count + uncombineall.Current) / total_expands, "Uncombine Hierarchy");
				}
				expand_count++;
			}
		}

		yield return progress.Complete(true);
	}

	public OptimizedCombinedMesh CloneBranch(int uid)
    {
		return ExecuteCoroutine(() => CloneBranchCoroutine(uid));
	}
	/// <summary>
	/// Copies the branch with this uid into a new combined mesh and leaves this one unchanged.
	/// </summary>
	public IEnumerator<Progress<OptimizedCombinedMesh>> CloneBranchCoroutine(int uid)
	{
		Progress<OptimizedCombinedMesh> progress = new();

		var coroutine = CloneRemoveBranchCoroutine(uid);
		while (coroutine.MoveNext())
        {
			yield return progress.Update(coroutine.Current, "Cloning branch ...");
		}

		if (coroutine.Current == null)
		{
			yield return progress.Complete(null);
		}
		else
		{
			yield return progress.Complete(coroutine.Current.Result);
		}
	}

	public OptimizedCombinedMesh SplitBranch(int uid)
    {
		return ExecuteCoroutine(() => SplitBranchCoroutine(uid));
	}
	/// <summary>
	/// Same as clone, but the copied nodes are also removed from this combined mesh, which is
	/// rebuilt without them.
	/// </summary>
	public IEnumerator<Progress<OptimizedCombinedMesh>> SplitBranchCoroutine(int uid)
	{
		Progress<OptimizedCombinedMesh> progress = new();

		var coroutine = CloneRemoveBranchCoroutine(uid, true);
		while (coroutine.MoveNext())
		{
			yield return progress.Update(coroutine.Current, "Spliting branch ...");
		}

		if (coroutine.Current == null)
		{
			yield return progress.Complete(null);
		}
		else
		{
			yield return progress.Complete(coroutine.Current.Result);
		}
	}

	/// <summary>
	/// Shared clone and split logic. On a bad uid, or when removing the root, it stops early
	/// without a result.
	/// </summary>
	IEnumerator<Progress<OptimizedCombinedMesh>> CloneRemoveBranchCoroutine(int uid, bool remove = false)
	{
		Progress<OptimizedCombinedMesh> progress = new();

		BeforeImmaculate?.Invoke();

		OptimizedCombinedMesh current_comb = this;
		GameObject current_go = current_comb.gameObject;
		Material[] current_materials = GetComponent<MeshRenderer>().sharedMaterials;
		int current_material_count = current_materials.Length;

		// Get root branch
		Node current_empty_branch_node = current_comb.GetEmptyBranchNode();
		Node current_empty_root_node = current_comb._nodes[current_empty_branch_node.childrenIds[0]]; // contains unique empty parent nodes

		// By design does not allow removing the root
		if (uid == current_empty_root_node.uid && remove)
		{
			Debug.Log("Can't remove root from an OptimizedCombinedMesh", current_comb);
			yield break;
		}

		// Collect nodes together by their parent node using node UIDs which should result
		// into an array of nodes where the first element is a node from an empty branch
		// and all the others element are nodes in the material branches.
		Node[] current_uid_nodes = null;
		Matrix4x4 new_root_transform = Matrix4x4.identity;
		// Only the uid match matters here. A uid appears once in the empty branch.
		PreOrderTraversal(current_comb._nodes, current_empty_root_node.id, (current_node) =>
		{ 
			if (current_node.uid == uid) // intentionally capturing uid
			{
				current_uid_nodes = new Node[1 + current_material_count];
				current_uid_nodes[0] = current_node; // this will be root node on the branch
			}
		});
		if (current_uid_nodes == null)
		{
			Debug.LogError($"This OptimizedCombinedMesh does not contain any node with uid {uid}", current_comb);
			yield break;
		}
		for (int material_id = 0; material_id < current_material_count; material_id++)
		{
			Node material_branch_node = current_comb.GetMaterialBranchNode(material_id);
			// Material branches contain only nodes that use the material or have a descendant that
			// does. A slot therefore stays null when the branch does not contain the uid.
			int current_material_root_node_id = material_branch_node.childrenIds[0];
			PreOrderTraversal(current_comb._nodes, current_material_root_node_id, (current_node) =>
			{
				// intentionally capturing uid
				if (current_node.uid == uid)
				{
					current_uid_nodes[1 + material_id] = current_node;
				}
			});
		}

		// Collect all nodes between selected node and root
		Stack<Node> dfs = new();
		dfs.Push(current_uid_nodes[0]);
		while (dfs.Count > 0)
		{
			Node current_node = dfs.Pop();
			if (current_node.parentId == 0) // don't include root node
			{
				break;
			}
			new_root_transform = new_root_transform * current_node.transform.matrix;
		}

		// Duplicate current mesh removing unused nodes and submeshes

		OptimizedCombinedMesh new_comb;
		// Marks every node copied to the new mesh. On split, these marks and the post-order pass
		// below decide what is dropped from this mesh.
		bool[] remove_nodes = new bool[current_comb._nodes.Count]; // internal id, not uid
		{
			GameObject new_go = new(current_uid_nodes[0].name); // name of root node uid
			new_comb = CreateCombined(new_go);

			new_go.transform.localPosition = new_root_transform.GetColumn(3);
			new_go.transform.localScale = new_root_transform.lossyScale;
			new_go.transform.localRotation = new_root_transform.rotation;
			Composer composer = new(current_comb, current_materials);

			yield return progress.Update(0f, "");

			composer.StartBranch(-1); // corresponds to the empty branch
			PreOrderTraversal(current_comb._nodes, current_uid_nodes[0].id,
			(current_node) =>
			{
				composer.AddEmptyNode(current_node);
				remove_nodes[current_node.id] = true;
			});

			// Keep all meshes belonging to node with the matching uid
			var mesh_transform = new_comb.transform.worldToLocalMatrix *
				current_comb.transform.localToWorldMatrix;
			for (int material_id = 0; material_id < current_material_count; material_id++)
			{
				// When splitting, the copy fills the first half of the progress and the rebuild
				// fills the second.
				yield return progress.Update((float)material_id / current_material_count / (remove ? 2f : 1f), "");

				Node mesh_node = current_uid_nodes[1 + material_id];
				if (mesh_node != null) // only mesh nodes cannot be changed into empty nodes
				{
					composer.StartBranch(material_id);
					PreOrderTraversal(current_comb._nodes, mesh_node.id, (current_node) =>
					{
						composer.AddNode(current_node, mesh_transform);
						remove_nodes[current_node.id] = true;
					});
				}
			}
			composer.Build(new_comb);

			if (remove)
			{
				yield return progress.Update(0.5f);

				// Flag unused nodes for removal
				for (int material_id = 0; material_id < current_material_count; material_id++)
				{
					Node material_branch_node=current_comb.
						GetMaterialBranchNode(material_id);
					// Post-order, so a parent sees its children's flags. A meshed node is always
					// kept; a meshless one is dropped only when all its children are dropped.
					PostOrderTraversal(current_comb._nodes,
						material_branch_node.id,
					(current_node) =>
					{
						if (remove_nodes[current_node.id])
						{
							return; // skip this node since it is already removed
						}

						// remove mesh nodes that don't have material so they become node nodes.
						if (current_node.subMeshIds.Count > 0)
						{
							remove_nodes[current_node.id] = false;
							return;
						}

						// remove empty parent nodes if all children are removed.
						bool remove = true;
						foreach (var child_id in current_node.childrenIds)
						{
							if (!remove_nodes[child_id])
							{
								remove = false;
								break;
							}
						}
						remove_nodes[current_node.id] = remove;
					});
				}

				// Rebuild empty branch
				composer = new(current_comb, current_materials);
				
				yield return progress.Update(0.5f);

				composer.StartBranch(-1); // corresponds to the empty branch
				// Rebuilds this mesh from the nodes that survive. Identity transforms are used
				// because the geometry stays in the same object space.
				PreOrderTraversal(current_comb._nodes, current_empty_root_node.id, (current_node) =>
				{
					if (remove_nodes[current_node.id])
					{
						return; // skip this node since it is already removed
					}
					composer.AddEmptyNode(current_node);
				});

				// Rebuild each material branch
				for (int material_id = 0; material_id < current_material_count; material_id++)
				{
					yield return progress.Update(0.5f + (float)material_id / current_material_count);

					Node material_branch_node = current_comb.GetMaterialBranchNode(material_id);
					if (remove_nodes[material_branch_node.id])
					{
						continue; // skip since entire branch is removed
					}
					var current_material_root_node_id = material_branch_node.childrenIds[0];
					composer.StartBranch(material_id);
					PreOrderTraversal(current_comb._nodes, current_material_root_node_id,
					(current_node) =>
					{
						if (remove_nodes[current_node.id])
						{
							return; // skip since this node is removed
						}
						composer.AddNode(current_node, Matrix4x4.identity);
					});
				}
				composer.Build(current_comb);
			}
		}

		AfterImmaculate?.Invoke();

		// Notify listeners
		ChangeStatus info = (remove) ? new()
		{
			type = ChangeType.Split,
			created = new List<OptimizedCombinedMesh> { new_comb }
		} : new()
		{
			type = ChangeType.Clone,
			created = new List<OptimizedCombinedMesh>(),
		};

		OnChange?.Invoke(info);

		yield return progress.Complete(new_comb);
	}

	// Helper functions

	private static void InitializeMeshData(Mesh.MeshData data, int index_count, int vertex_count, bool has_uvs)
	{
		var layout = new List<VertexAttributeDescriptor>(3)
		{
			new(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0),
			new(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, 1),
		};
		var descriptor = layout;
		if (has_uvs)
		{
			descriptor.Add(new(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2, 2));
		}

		data.SetVertexBufferParams(vertex_count, descriptor.ToArray());
		// 32-bit indices allow more than 65535 vertices in one combined mesh.
		data.SetIndexBufferParams(index_count, IndexFormat.UInt32);
	}

	private static Mesh.MeshDataArray CreateMeshData(int index_count, int vertex_count, bool has_uvs)
	{
		Mesh.MeshDataArray mesh_data_array = Mesh.AllocateWritableMeshData(1);
		InitializeMeshData(mesh_data_array[0], index_count, vertex_count, has_uvs);
		return mesh_data_array;
	}

	/// <summary>
	/// One output mesh per entry, with Item1 as index count and Item2 as vertex count.
	/// </summary>
	private static Mesh.MeshDataArray CreateMeshData(List<Tuple<int, int>> attribs, bool has_uvs)
	{
		Mesh.MeshDataArray mesh_data_array = Mesh.AllocateWritableMeshData(attribs.Count);
		for (int i = 0; i < mesh_data_array.Length; i++)
		{
			Mesh.MeshData data = mesh_data_array[i];
			int index_count = attribs[i].Item1;
			int vertex_count = attribs[i].Item2;
			InitializeMeshData(data, index_count, vertex_count, has_uvs);
		}
		return mesh_data_array;
	}

	/// <summary>
	/// Material branches are stored after the empty branch, so scanning from material branch 0 to
	/// the end covers only material-branch nodes.
	/// </summary>
	public override List<Node> NodeMeshes(out int submeshCount)
	{
		List<Node> nodes = new();
		submeshCount = 0;
		// A top node with a single child has no material branches.
		if (_nodes[0].childrenIds.Count == 1)
		{
			return nodes; // contains only a root node
		}
		for (int i = GetMaterialBranchNode(0).id; i < _nodes.Count; i++)
		{
			var node = _nodes[i];
			if (node.subMeshIds.Count > 0) 
			{
				nodes.Add(node);
			}
			submeshCount += node.subMeshIds.Count;
		}
		return nodes;
	}

	/// <summary>
	/// Computes per node its depth, the vertex range it and its descendants cover, and its bounds.
	/// </summary>
	public override NodeExtra[] ComputeNodeExtras()
	{
		_extras = new NodeExtra[_nodes.Count];

		// depths
		Node root = _nodes[_rootId];
		_extras[root.id].id = root.id;
		_extras[root.id].depth = 0;
		Stack<Node> stack = new();
		stack.Push(root);
		while (stack.Count > 0)
		{
			Node node = stack.Pop();
			foreach (int childId in node.childrenIds)
			{
				Node child = _nodes[childId];

				_extras[childId].id = child.id;
				_extras[childId].depth = _extras[node.id].depth + 1;

				stack.Push(child);
			}
		}

		// vertex ranges
		bool[] visited = Enumerable.Repeat(false, _extras.Length).ToArray();

		Mesh.MeshDataArray dataArray = Mesh.AcquireReadOnlyMeshData(mesh);
		Mesh.MeshData data = dataArray[0];
		NativeArray<Vector3> vertices = new(mesh.vertexCount, Allocator.TempJob);
		data.GetVertices(vertices);
		// Node ids from 1 up to, but not including, the first material branch node belong to the
		// top node and the empty branch.
		int end_mesh_nodes = (_nodes[0].childrenIds.Count == 1 ? _nodes.Count : _nodes[0].childrenIds[1]);
		int leaves = 0; // no recursive mesh nodes allowed
		Stack<int> node_stack = new();
		node_stack.Push(root.id);
		while(node_stack.Count > 0)
		{
			int node_id = node_stack.Pop();
			var node = _nodes[node_id];
			// Node 0 is excluded, so the top node is never treated as part of the empty branch.
			bool is_mesh_node = 1 <= node.id && node.id < end_mesh_nodes;
			if (node.childrenIds.Count == 0) // mesh leaf or empty leaf
			{
				if (is_mesh_node) // record range
				{
					_extras[node_id].vertexStart = 0;
					_extras[node_id].vertexCount = 0;
					_extras[node_id].bounds = new Bounds(); // zero size bounds

				}
				else if (node.subMeshIds.Count > 0)
				{
					int start = int.MaxValue, count = 0;
					foreach (int subMeshId in node.subMeshIds)
					{
						SubMesh subMesh = _subMeshes[subMeshId];
						start = Mathf.Min(start, subMesh.vertexStart);
						count += subMesh.vertexCount;
					}
					_extras[node_id].vertexStart = start;
					_extras[node_id].vertexCount = count;
					
					// save submesh bounds
					_extras[node_id].bounds = ComputeBounds(vertices, start, count);
				}
				visited[node_id] = true;
			}
			else // intermediate node
			{
				bool all_visited = true;
				foreach (int childId in node.childrenIds) // from here since all nodes are added to the stack
				{
					all_visited &= visited[childId];
				}

				// A node is finished only after all its children. Otherwise it is pushed back
				// under its children and revisited later.
				if (all_visited)
				{
					_extras[node_id].vertexStart = int.MaxValue;
					int end = 0;

					if (node.subMeshIds.Count > 0)
					{
						foreach (int subMeshId in node.subMeshIds)
						{
							SubMesh subMesh = _subMeshes[subMeshId];
							_extras[node_id].vertexStart = Mathf.Min(_extras[node_id].vertexStart, subMesh.vertexStart);
							end = Mathf.Max(end, subMesh.vertexStart + subMesh.vertexCount - 1); // inclusive end
						}
					}

					foreach (int childId in node.childrenIds)
					{
						_extras[node_id].vertexStart = Math.Min(_extras[node_id].vertexStart,
							_extras[childId].vertexStart);
						// Ranges use inclusive ends. Example: start 10 and count 5 give end 14;
						// merged with a child range 20..24 this gives start 10 and count 15.
						end = Math.Max(_extras[node_id].vertexStart + _extras[node_id].vertexCount - 1,
							_extras[childId].vertexStart + _extras[childId].vertexCount - 1); // inclusive end
					}
					_extras[node_id].vertexCount = end - _extras[node_id].vertexStart + 1;

					// update bounds to union of children bounds
					_extras[node_id].bounds = _extras[node.childrenIds[0]].bounds;
					for (int i = 1; i < node.childrenIds.Count; i++)
					{
						_extras[node_id].bounds.Encapsulate(_extras[node.childrenIds[i]].bounds);
					}
					visited[node_id] = true;
					leaves++;
				}
				else
				{
					// resume
					node_stack.Push(node_id);
					foreach (int childId in node.childrenIds) // from here since all nodes are added to the stack
					{
						node_stack.Push(childId);
					}
				}
			}
		}
		vertices.Dispose();
		dataArray.Dispose();

		return _extras;
	}

	// Private
	static Node NodeEmpty(string name, int id, int parentId)
	{
		return new Node()
		{
			id = id,
			uid = -1, // Don't care about UID since this node was not part of the original hierarchy
			name = name,
			parentId = parentId,
			childrenIds = new(),
			transform = Node.Transform.Identity,
			subMeshIds = EMPTY_LIST
		};
	}

	/// <summary>
	/// Child 0 of the top node is always the empty branch.
	/// </summary>
	internal Node GetEmptyBranchNode()
	{
		return _nodes[_nodes[_rootId].childrenIds[0]];
	}

	/// <summary>
	/// Material m is child m+1 of the top node, after the empty branch.
	/// </summary>
	internal Node GetMaterialBranchNode(int matId)
	{
		return _nodes[_nodes[_rootId].childrenIds[1 + matId]];
	}
	
	private int UniqueNodeCount()
	{
		// Check if combined mesh has any material branches.
		if (_nodes[0].childrenIds.Count != 1)
		{
			// The empty-branch nodes are numbered from 2 up to the first material branch node, so
			// this difference counts them.
			return GetMaterialBranchNode(0).id - 2; // subtract root count
		}
		else
		{
			return _nodes.Count - 2;
		}
	}

	/// <summary>
	/// Global matrices relative to root. Parents come first in pre-order, so transforms[parentId]
	/// is already filled when a child reads it. Entries outside the subtree stay zero.
	/// </summary>
	internal static float4x4[] ComputeGlobalTransform(List<Node> nodes, int root)
	{
		float4x4[] transforms = new float4x4[nodes.Count];
		PreOrderTraversal(nodes, root, (node) =>
		{
			float4x4 parent = (node.id == root) ? float4x4.identity : transforms[node.parentId];
			float4x4 local = node.localMatrix;
			float4x4 global = math.mul(parent, local);
			transforms[node.id] = global;
		});
		return transforms;
	}

	/// <summary>
	/// Runs a progress coroutine to the end in one call and returns the result from its final step.
	/// </summary>
	static T ExecuteCoroutine<T>(Func<IEnumerator<Progress<T>>> f)
	{
		// Execute the entire coroutine
		var routine = f();
		do
		{
		} while (routine.MoveNext());

		return routine.Current.Result;
	}

	// Tree traversal helpers
	// Depth first traversal
	internal static void PreOrderTraversal(List<Node> nodes, int root, Action<Node> call)
	{
		Stack<int> stack = new();
		stack.Push(root);
		while (stack.Count > 0)
		{
			int node_id = stack.Pop();
			Node node = nodes[node_id];
			for (int i = node.childrenIds.Count - 1; i >= 0; i--)
			{
				stack.Push(node.childrenIds[i]);
			}
			
			call(node);
		}
    }

	// Depth first traversal
	internal static void PostOrderTraversal(List<Node> nodes, int root, Action<Node> call)
	{
		bool[] pre_traversed = new bool[nodes.Count];
		Stack<int> stack = new();
		stack.Push(root);

		while (stack.Count > 0)
		{
			int node_id = stack.Pop();
			Node node = nodes[node_id];
			if (!pre_traversed[node_id])
			{
				pre_traversed[node_id] = true;
				stack.Push(node_id);
				for (int i = node.childrenIds.Count - 1; i >= 0; i--)
				{
					stack.Push(node.childrenIds[i]);
				}
			}
			else
			{
				call(node);
			}
		}
    }

	// Helper types
	class Composer
	{
		/// <summary>
		/// All materials are initially unmapped (-1). Only materials that get a branch receive a
		/// new id.
		/// </summary>
		public Composer(OptimizedCombinedMesh current_comb, Material[] current_materials)
		{
			_current_comb = current_comb;
			_current_materials = current_materials;
			int material_count = _current_materials.Length;
			_material_ids_map = new int[material_count];
			for (int i = 0; i < material_count; i++)
			{
				_material_ids_map[i] = -1;
			}
			_job = new();
			_job.CreateInputArrays();

			Node current_root_node = _current_comb._nodes[0];
			_new_nodes.Add(NodeEmpty(current_root_node.name, 0, -1));
		}

		public void StartBranch(int current_material_id) // -1 corresponds to the empty branch
		{
			if (current_material_id == -1)
			{
				Node empty_branch_node = NodeEmpty("", _new_nodes.Count, 0);
				_new_nodes.Add(empty_branch_node);
				_new_nodes[0].childrenIds.Add(empty_branch_node.id);

				int empty_root_node_id_on_old_comb = _current_comb._nodes[0].childrenIds[0];
				// The old source-root node id maps to the new branch node, so nodes whose parent
				// was that root attach to the branch.
				_node_ids_map[empty_root_node_id_on_old_comb] = empty_branch_node.id;

				_is_empty_branch = true;
			}
			else
			{
				Node material_branch_node = NodeEmpty(_current_materials[current_material_id].name,
					_new_nodes.Count, 0);
				_new_nodes.Add(material_branch_node);
				_new_nodes[0].childrenIds.Add(material_branch_node.id);

				// record current material root node id to new material root node id
				int material_root_node_id_on_old_comb = _current_comb._nodes[0].childrenIds[1 + current_material_id];
				_node_ids_map[material_root_node_id_on_old_comb] = material_branch_node.id;

				// record the new material id to the id of the new material
				_material_ids_map[current_material_id] = _new_materials.Count;
				_new_materials.Add(_current_materials[current_material_id]);
				_new_material_submeshes.Add(new SubMeshDescriptor()
				{
					indexStart = _index_count,
					indexCount = 0,
					firstVertex = _vertex_count,
					vertexCount = 0,
				});

				_is_empty_branch = false;
			}
		}

		// Add an empty node to the current branch
		public Node AddEmptyNode(Node current_node)
		{
			Node new_node = new()
			{
				id = _new_nodes.Count,
				parentId = _node_ids_map.GetValueOrDefault(current_node.parentId, _new_nodes.Count - 1),
				childrenIds = new(),
				uid = current_node.uid,
				name = current_node.name,
				transform = current_node.transform,
				subMeshIds = current_node.subMeshIds,
			};
			if (new_node.parentId != -1)
			{
				_new_nodes[new_node.parentId].childrenIds.Add(new_node.id);
			}
			_new_nodes.Add(new_node);
			_node_ids_map[current_node.id] = new_node.id;

			return new_node;
		}

		// Add mesh node to the current branch
		public Node AddNode(Node current_node, Matrix4x4 job_transform)
		{
			Node new_node = new()
			{
				id = _new_nodes.Count,
				parentId = _node_ids_map.GetValueOrDefault(current_node.parentId, _new_nodes.Count - 1),
				childrenIds = new(),
				uid = current_node.uid,
				name = current_node.name,
				transform = current_node.transform,
				subMeshIds = EMPTY_LIST,
			};

			if (current_node.subMeshIds.Count > 0)
			{
				new_node.subMeshIds = new List<int>();

				foreach (int input_sub_mesh_id in current_node.subMeshIds)
				{
					SubMesh input_submesh = _current_comb._subMeshes[input_sub_mesh_id];
					SubMesh new_sub_mesh = new()
					{
						id = _new_submeshes.Count,
						indexStart = _index_count,
						indexCount = input_submesh.indexCount,
						vertexStart = _vertex_count,
						vertexCount = input_submesh.vertexCount,
					};
					_new_submeshes.Add(new_sub_mesh);
					new_node.subMeshIds.Add(new_sub_mesh.id);

					// queue a job
					_job.Add(0, input_submesh, 0, new_sub_mesh,
						job_transform);
					_job_count++;

					// update counts for next sub mesh
					_index_count += new_sub_mesh.indexCount;
					_vertex_count += new_sub_mesh.vertexCount;
					// SubMeshDescriptor is a struct, so the list element is changed through a copy
					// and then written back.
					var material_submesh = _new_material_submeshes[^1];
					material_submesh.indexCount += new_sub_mesh.indexCount;
					material_submesh.vertexCount += new_sub_mesh.vertexCount;
					_new_material_submeshes[^1] = material_submesh; // update cached copy
				}
			}

			_new_nodes.Add(new_node);
			_node_ids_map[current_node.id] = new_node.id;
			if (new_node.parentId != -1)
			{
				_new_nodes[new_node.parentId].childrenIds.Add(new_node.id);
			}

			return new_node;
		}

		public void Build(OptimizedCombinedMesh new_comb)
		{
			// Make a new mesh
			Mesh new_mesh = new();
			new_mesh.name = _new_nodes[0].name; // Top level name is essentially the same name as original

			// Allocate the mesh
			Mesh.MeshDataArray input_data_array = Mesh.AcquireReadOnlyMeshData(_current_comb.mesh);
			Mesh.MeshData input_data = input_data_array[0];
			_job.inputDataArray = input_data_array;
			bool includeUV = input_data.HasVertexAttribute(VertexAttribute.TexCoord0);
			Mesh.MeshDataArray output_data_array = CreateMeshData(_index_count, _vertex_count, includeUV);
			Mesh.MeshData output_data = output_data_array[0];

			// Fill the mesh
			_job.outputDataArray = output_data_array;
			_job.PrepareJob(_job_count);
			// Schedules handed out to workers four at a time.
			JobHandle job_handle = _job.Schedule(_job_count, 4);
			job_handle.Complete(); // this may take a while ...

			// Fill the mesh sub meshes
			output_data.subMeshCount = _new_material_submeshes.Count;
			for (int material_id = 0; material_id < _new_material_submeshes.Count; material_id++)
			{
				SubMeshDescriptor desc = _new_material_submeshes[material_id];
				output_data.SetSubMesh(material_id, desc,
					MeshUpdateFlags.DontValidateIndices |
					MeshUpdateFlags.DontRecalculateBounds);
			}

			// End job
			Mesh.ApplyAndDisposeWritableMeshData(output_data_array, new_mesh,
				MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
			input_data_array.Dispose();
			_job.Dispose();
			new_mesh.RecalculateBounds();

			// rewrite material ids
			var new_root_node = _new_nodes[0]; // top of the new combined mesh hierarchy
			var new_empty_root_node = _new_nodes[new_root_node.childrenIds[0]];
			var new_root_id = new_empty_root_node.childrenIds[0];
			PreOrderTraversal(_new_nodes, new_root_id,
			(new_node) =>
			{
				if (new_node.subMeshIds.Count > 0)
				{
					new_node.subMeshIds = new_node.subMeshIds.
						ConvertAll(current_material_id => _material_ids_map[current_material_id]);
				}
			});

			// Fill out combined mesh component
			new_comb.Fill(_new_nodes, _new_submeshes, new_mesh);
			new_comb.GetComponent<MeshRenderer>().sharedMaterials = _new_materials.ToArray();
			new_comb.GetComponent<MeshFilter>().sharedMesh = new_mesh;
		}

		private OptimizedCombinedMesh _current_comb;
		private Material[] _current_materials;
		private int[] _material_ids_map; // old material_ids as key, new material ids as value
		private int _current_branch;
		private List<Node> _new_nodes = new();
		private List<SubMesh> _new_submeshes = new();
		private List<Material> _new_materials = new();
		private List<SubMeshDescriptor> _new_material_submeshes = new(); // accumualted descriptors per material
		private Dictionary<int, int> _node_ids_map = new(); // old node ids as key, new node ids as values
		private bool _is_empty_branch = true; // flag to extract mesh properties or not
		private int _index_count;
		private int _vertex_count;
		private MeshDataJob _job;
		private int _job_count;
	}

	/// <summary>
	/// Walks the empty branch and all material branches in lockstep. Each material branch is a
	/// pre-order subsequence of the empty branch, so a branch's next node is either the current
	/// empty node's counterpart, with the same uid, or belongs to a later node.
	/// </summary>
	internal class Iterator
	{
		public Iterator(OptimizedCombinedMesh comb)
		{
			_comb = comb;
			int material_count = _comb._nodes[0].childrenIds.Count - 1;
			_dfs = new Stack<int>[1 + material_count];

			// Add empty node iterator
			Node root_node = _comb._nodes[0];
			Node empty_branch_node = _comb._nodes[root_node.childrenIds[0]];
			Node empty_root_node = _comb._nodes[empty_branch_node.childrenIds[0]];
			_dfs[0] = new();
			_dfs[0].Push(empty_root_node.id);

			// Add mesh iterators
			for (int material_id = 0; material_id < material_count; material_id++)
			{
				Node mat_branch_node = _comb._nodes[root_node.childrenIds[1 + material_id]];
				Node mat_root_node = _comb._nodes[mat_branch_node.childrenIds[0]];
				_dfs[1 + material_id] = new();
				_dfs[1 + material_id].Push(mat_root_node.id);
			}

			_cache = new Node[1 + material_count];
		}

		private void ResetCache()
		{
			// The same array is returned on every call, so callers must read it before calling
			// Next again.
			Array.Clear(_cache, 0, _cache.Length);
		}

		// <summary>Traverses a node in an empty branch and their matching node in the material branches.</summary>
		public Node[] Next()
		{
			// Apply depth first search to collect nodes having the same parent uid
			if (_dfs[0].Count == 0)
			{
				return null;
			}
			int material_count = _dfs.Length - 1;
			ResetCache();
			Node[] nodes = _cache;
			{
				// Traverse empty nodes in depth first order.
				int current_empty_id = _dfs[0].Pop();
				Node current_empty_node = _comb._nodes[current_empty_id];
				for (int i = current_empty_node.childrenIds.Count - 1; i >= 0; i--)
				{
					int child_id = current_empty_node.childrenIds[i];
					_dfs[0].Push(child_id);
				}
				nodes[0] = current_empty_node; // current empty node

				// Traverse children on branches using the same instance id as the current empty node.
				for (int mat_id = 0; mat_id < material_count; mat_id++)
				{
					Stack<int> stack = _dfs[1 + mat_id];
					if (stack.Count == 0)
					{
						continue; // this stack is empty
					}
					// Only peeked: when the uid differs, the node belongs to a later empty node
					// and stays on its stack.
					int current_child_id = stack.Peek(); // don't remove this node as it might not have the same parent
					Node current_child_node = _comb._nodes[current_child_id];
					if (current_child_node.uid == current_empty_node.uid)
					{
						// Remove this node since it has the same parent
						stack.Pop();

						// Add children in DFS
						for (int i = current_child_node.childrenIds.Count - 1; i >= 0; i--)
						{
							int mat_child_id = current_child_node.childrenIds[i];
							stack.Push(mat_child_id);
						}
						nodes[1 + mat_id] = current_child_node;
					}
					else
					{
						nodes[1 + mat_id] = null; // ignore current child node since it doesn't have the same parent
					}
				}
			}

			return nodes;
		}

		private OptimizedCombinedMesh _comb;
		private Stack<int>[] _dfs;
		private Node[] _cache;
	}

	/// <summary>
	/// Copies one sub mesh per index from a combined mesh laid out by InitializeMeshData into an
	/// output mesh, transforming positions and normals and shifting indices.
	/// </summary>
	[BurstCompile]
	struct MeshDataJob : IJobParallelFor, IDisposable
	{
		[ReadOnly]
		public Mesh.MeshDataArray inputDataArray;
		/// <summary>
		/// Each entry writes only its own vertex and index range, so parallel writes do not
		/// overlap.
		/// </summary>
		[NativeDisableParallelForRestriction] // all elements have unique ranges
		public Mesh.MeshDataArray outputDataArray;
		[ReadOnly]
		public NativeList<int> inputMeshIds;
		[ReadOnly]
		public NativeList<SubMeshDescriptor> inputSubmeshes;
		[ReadOnly]
		public NativeList<int> outputMeshIds;
		[ReadOnly]
		public NativeList<SubMeshDescriptor> outputSubmeshes;
		[ReadOnly]
		public NativeList<float4x4> transforms;

		// native arrays
		[ReadOnly]
		NativeArray<int> _inputMeshIds;
		[ReadOnly]
		NativeArray<SubMeshDescriptor> _inputSubmeshes;
		[ReadOnly]
		NativeArray<int> _outputMeshIds;
		[ReadOnly]
		NativeArray<SubMeshDescriptor> _ouputSubmeshes;
		[ReadOnly]
		NativeArray<float4x4> _transforms;

		// status
		[WriteOnly]
		NativeArray<float3x2> _bounds;

		public void CreateInputArrays()
		{
			inputMeshIds = new(Allocator.TempJob);
			inputSubmeshes = new(Allocator.TempJob);
			outputMeshIds = new(Allocator.TempJob);
			outputSubmeshes = new(Allocator.TempJob);
			transforms = new(Allocator.TempJob);
		}

		public void Dispose()
		{
			inputMeshIds.Dispose();
			inputSubmeshes.Dispose();
			outputMeshIds.Dispose();
			outputSubmeshes.Dispose();
			transforms.Dispose();
			_bounds.Dispose();
		}

		/// <summary>
		/// Freezes the lists into arrays for the job. Nothing may be added afterwards.
		/// </summary>
		public void PrepareJob(int jobCount)
		{
			_inputMeshIds = inputMeshIds.AsArray();
			_inputSubmeshes = inputSubmeshes.AsArray();
			_outputMeshIds = outputMeshIds.AsArray();
			_ouputSubmeshes = outputSubmeshes.AsArray();
			_transforms = transforms.AsArray();
			_bounds = new(jobCount, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
		}

		public void Add(int input_mesh_id, SubMeshDescriptor input_submesh,
			int output_mesh_id, SubMeshDescriptor output_submesh, float4x4 transform)
		{
			inputMeshIds.Add(input_mesh_id);
			inputSubmeshes.Add(input_submesh);
			outputMeshIds.Add(output_mesh_id);
			outputSubmeshes.Add(output_submesh);
			transforms.Add(transform);
		}

		public void Execute(int index)
		{
			Mesh.MeshData inputData = inputDataArray[_inputMeshIds[index]];
			SubMeshDescriptor inputSubmesh = _inputSubmeshes[index];
			Mesh.MeshData outputData = outputDataArray[_outputMeshIds[index]];
			SubMeshDescriptor outputSubmesh = _ouputSubmeshes[index];
			float4x4 transform = _transforms[index];

			// Position and normal are read directly as float3 streams 0 and 1. The input must use
			// the InitializeMeshData layout.
			NativeArray<float3> inputVertices = inputData.GetVertexData<float3>(stream: 0);
			NativeArray<float3> inputNormals = inputData.GetVertexData<float3>(stream: 1);

			NativeArray<float3> inputSubmeshVertices = inputVertices.GetSubArray(
				inputSubmesh.firstVertex, inputSubmesh.vertexCount);
			NativeArray<float3> inputSubmeshNormals = inputNormals.GetSubArray(
				inputSubmesh.firstVertex, inputSubmesh.vertexCount);

			NativeArray<float3> outputVertices = outputData.GetVertexData<float3>(stream: 0);
			NativeArray<float3> outputNormals = outputData.GetVertexData<float3>(stream: 1);
			NativeArray<float3> outputSubmeshVertices = outputVertices.GetSubArray(
				outputSubmesh.firstVertex, outputSubmesh.vertexCount);
			NativeArray<float3> outputSubmeshNormals = outputNormals.GetSubArray(
				outputSubmesh.firstVertex, outputSubmesh.vertexCount);
			float3x2 bounds = new(float.PositiveInfinity, float.NegativeInfinity);
			for (int i = 0; i < outputSubmesh.vertexCount; i++)
			{
				// Transform position, note: both matrix and vertex needs to be a column in HLSL
				float3 position = mul(transform, float4(inputSubmeshVertices[i], 1)).xyz;
				outputSubmeshVertices[i] = position;

				// Transform normals as directions and normalize, no need to transform tangents
				float3 normal = mul(transform, float4(inputSubmeshNormals[i], 0)).xyz;
				normal = normalize(normal);
				outputSubmeshNormals[i] = normal;

				bounds.c0 = min(bounds.c0, position);
				bounds.c1 = max(bounds.c1, position);
			}
			_bounds[index] = bounds;

			// UVs are a additional stream
			if (outputData.HasVertexAttribute(VertexAttribute.TexCoord0))
			{
				// Attempt to copy vertex attributes if it has any
				var outputUVs = outputData.GetVertexData<float2>(stream: 2);
				NativeArray<float2> outputSubmeshUVs = outputUVs.GetSubArray(
					outputSubmesh.firstVertex, outputSubmesh.vertexCount);

				if (inputData.HasVertexAttribute(VertexAttribute.TexCoord0)) // partial copy vertex data
				{
					NativeArray<float2> inputUVs = inputData.GetVertexData<float2>(stream: 2);
					NativeArray<float2> inputSubmeshUVs = inputUVs.GetSubArray(
						inputSubmesh.firstVertex, inputSubmesh.vertexCount);
					// Copies exactly vertexCount UVs, which equals the input sub mesh's vertex
					// count.
					outputSubmeshUVs.CopyFrom(
						inputSubmeshUVs.GetSubArray(0, outputSubmesh.vertexCount));
				}
				else // fill in empty vertices
				{
					var zero = new float2(0, 0);
					for (int i = 0; i < outputSubmesh.vertexCount; i++)
					{
						outputSubmeshUVs[i] = zero;
					}
				}
			}

			// submesh.indexStart and submesh.firstedge are internal to the local mesh.
			NativeArray<uint> outputIndices = outputData.GetIndexData<uint>();
			NativeArray<uint> outputSubmeshIndices = outputIndices.GetSubArray(
				outputSubmesh.indexStart, outputSubmesh.indexCount);
			// Unity uses CW winding order
			bool invert = determinant((float3x3)transform) < 0;
			switch (inputData.indexFormat)
			{
				case IndexFormat.UInt16:
					var inputIndices = inputData.GetIndexData<ushort>();
					var inputSubmeshIndices = inputIndices.GetSubArray(
						inputSubmesh.indexStart, inputSubmesh.indexCount);
					if (invert)
					{
						for (int outputIndex = 0; outputIndex < outputSubmesh.indexCount; outputIndex += 3)
						{
							// Rebases indices from the input sub mesh to the output one. Example:
							// input firstVertex 100, index 105, output firstVertex 2000 gives
							// 2005.
							outputSubmeshIndices[outputIndex+0] = (uint)(inputSubmeshIndices[outputIndex+0] - inputSubmesh.firstVertex + outputSubmesh.firstVertex);
							outputSubmeshIndices[outputIndex+1] = (uint)(inputSubmeshIndices[outputIndex+2] - inputSubmesh.firstVertex + outputSubmesh.firstVertex);
							outputSubmeshIndices[outputIndex+2] = (uint)(inputSubmeshIndices[outputIndex+1] - inputSubmesh.firstVertex + outputSubmesh.firstVertex);
						}
					}
					else // no need to invert
					{
						for (int outputIndex = 0; outputIndex < outputSubmesh.indexCount; outputIndex++)
						{
							outputSubmeshIndices[outputIndex] =
								(uint)(inputSubmeshIndices[outputIndex] -
									inputSubmesh.firstVertex + outputSubmesh.firstVertex);
						}
					}
					break;
				case IndexFormat.UInt32:
					var inputIndices32 = inputData.GetIndexData<uint>();
					var inputSubmeshIndices32 = inputIndices32.GetSubArray(
						inputSubmesh.indexStart, inputSubmesh.indexCount);
					if (invert)
					{
						for (int outputIndex = 0; outputIndex < outputSubmesh.indexCount; outputIndex += 3)
						{
							outputSubmeshIndices[outputIndex+0] = (uint)(inputSubmeshIndices32[outputIndex+0] - inputSubmesh.firstVertex + outputSubmesh.firstVertex);
							outputSubmeshIndices[outputIndex+1] = (uint)(inputSubmeshIndices32[outputIndex+2] - inputSubmesh.firstVertex + outputSubmesh.firstVertex);
							outputSubmeshIndices[outputIndex+2] = (uint)(inputSubmeshIndices32[outputIndex+1] - inputSubmesh.firstVertex + outputSubmesh.firstVertex);
						}
					}
					else // no need to invert
					{
						for (int outputIndex = 0; outputIndex < outputSubmesh.indexCount; outputIndex++)
						{
							outputSubmeshIndices[outputIndex] =
								(uint)(inputSubmeshIndices32[outputIndex] -
									inputSubmesh.firstVertex + outputSubmesh.firstVertex);
						}
					}
					break;
			}
		}
	}
	/// <summary>
	/// Groups scheduled sub meshes by source mesh, so each parallel job reads one source mesh's
	/// vertices only once.
	/// </summary>
	class ImportMeshDataJobScheduler
	{
		private List<int>[] _inputMeshSubmeshes;

		public int ScheduleCount { get => _scheduleCount; }

		private int _scheduleCount = 0;

		public ImportMeshDataJobScheduler(int input_mesh_count)
		{
			_inputMeshSubmeshes = new List<int>[input_mesh_count];
			for (int i = 0; i < input_mesh_count; i++)
			{
				_inputMeshSubmeshes[i] = new();
			}
		}

		public void Schedule(int input_mesh_id, SubMeshDescriptor input_submesh,
			SubMeshDescriptor output_submesh, float4x4 transform)
		{
			_inputMeshIds.Add(input_mesh_id);
			_inputSubmeshes.Add(input_submesh);
			_outputSubmeshes.Add(output_submesh);
			_transforms.Add(transform);
			_inputMeshSubmeshes[input_mesh_id].Add(_scheduleCount);
			_scheduleCount++;
		}

		public ImportMeshDataJob
			CreateJob(Mesh.MeshDataArray input_mesh_data,
				Mesh.MeshData output_mesh_data)
		{
			ImportMeshDataJob job = new();

			job.inputDataArray = input_mesh_data;
			job.outputData = output_mesh_data;

			job.CreateInputArrays(_scheduleCount);

			int input_mesh_count = _inputMeshSubmeshes.Length;
			int schedule_count = 0; // unique output job index (depth first)
			int index_count = 0;
			for (int i = 0; i < input_mesh_count; i++)
			{
				int mesh_submeshes_count = _inputMeshSubmeshes[i].Count;
				// Example: 40 sub meshes of one mesh give batch_count = ceil(40/16) = 3 sub meshes
				// per job and ceil(40/3) = 14 jobs, with the last job taking 40 - 3*13 = 1.
				int batch_count = Mathf.CeilToInt((float)mesh_submeshes_count/MESH_MAX_BATCH_COUNT);

				// i: input mesh id, j: job id, k: mesh submehes job id
				for (int j = 0, count = Mathf.CeilToInt((float)mesh_submeshes_count/batch_count); j < count; j++)
				{
					int job_batch_count = (j < count - 1) ? batch_count :
						mesh_submeshes_count - batch_count*j;
					for (int k = 0; k < job_batch_count; k++)
					{
						int batch_id = schedule_count + k;
						// Maps the slot in the grouped order back to the original schedule index,
						// whose data was recorded in Schedule.
						int global_id = _inputMeshSubmeshes[i][batch_count*j + k];
						job.Add(batch_id, _inputMeshIds[global_id], _inputSubmeshes[global_id],
							_outputSubmeshes[global_id], _transforms[global_id]); 
					}
					// Each schedule entry is (first slot, count), covering consecutive slots of
					// one source mesh.
					job.schedules.Add(new int2(schedule_count, job_batch_count));
					
					index_count++;
					schedule_count += job_batch_count;
				}
			}

			job.PrepareJob();

			return job;
		}

		private List<int> _inputMeshIds = new();
		private List<SubMeshDescriptor> _inputSubmeshes = new(); // input.firstEdge is internal to input.indexStart
		private List<SubMeshDescriptor> _outputSubmeshes = new(); // output.firstEdge is internal to output.indexStart
		private List<float4x4> _transforms = new(); // default transform for submesh job

		private const int MESH_MAX_BATCH_COUNT = 16; // max number of submeshes in a schedule
	}
	/// <summary>
	/// Merges groups of sub meshes from the same source mesh into the single output mesh. Each
	/// execute covers one schedule entry.
	/// </summary>
	[BurstCompile]
	struct ImportMeshDataJob : IJobParallelFor, IDisposable
	{
		// All MeshData on the same MeshDataArray share the same attribue layout and topology
		[ReadOnly]
		public Mesh.MeshDataArray inputDataArray;

		// OutputData must be a unique element of a MeshDataArray
		[NativeDisableParallelForRestriction]
		public Mesh.MeshData outputData;

		[ReadOnly]
		NativeArray<int> inputMeshIds;

		[ReadOnly]
		NativeArray<SubMeshDescriptor> inputSubmeshes;

		[ReadOnly]
		NativeArray<SubMeshDescriptor> outputSubmeshes;

		[ReadOnly]
		NativeArray<float4x4> transforms;

		[NativeDisableParallelForRestriction]
		NativeArray<float3x2> _bounds;

		[ReadOnly]
		public NativeList<int2> schedules;

		[ReadOnly]
		public NativeArray<int2> _schedules;

		public void CreateInputArrays(int schedule_count)
		{
			inputMeshIds = new(schedule_count, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
			inputSubmeshes = new(schedule_count, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
			outputSubmeshes = new(schedule_count, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
			transforms = new(schedule_count, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
			_bounds = new(schedule_count, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
			schedules = new(Allocator.TempJob);
		}
		public void Dispose()
		{
			inputMeshIds.Dispose();
			inputSubmeshes.Dispose();
			outputSubmeshes.Dispose();
			transforms.Dispose();
			_bounds.Dispose();
			schedules.Dispose();
		}
		public void Add(int schedule, int input_mesh_index, SubMeshDescriptor input_submesh,
			SubMeshDescriptor output_submesh, float4x4 transform)
		{
			inputMeshIds[schedule] = input_mesh_index;
			inputSubmeshes[schedule] = input_submesh;
			outputSubmeshes[schedule] = output_submesh;
			transforms[schedule] = transform;
		}

		public void PrepareJob()
		{
			_schedules = schedules.AsArray();
		}

		public void Execute(int index)
		{
			int start_id = _schedules[index].x;
			int count = _schedules[index].y;

			// All entries of a schedule come from one mesh, so its vertices, normals and UVs are
			// unpacked once per execute.
			Mesh.MeshData inputData = inputDataArray[inputMeshIds[start_id]];

			NativeArray<float3> vertices = new(inputData.vertexCount, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
			NativeArray<float3> normals = new(inputData.vertexCount, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
			// GetVertices and GetNormals convert from any source layout, unlike the direct stream
			// reads in MeshDataJob.
			inputData.GetVertices(vertices.Reinterpret<UnityEngine.Vector3>());
			inputData.GetNormals(normals.Reinterpret<UnityEngine.Vector3>());

			bool inputUVs = inputData.HasVertexAttribute(VertexAttribute.TexCoord0);
			bool outputUVs = outputData.HasVertexAttribute(VertexAttribute.TexCoord0);
			// Zero-filled by default. When the source has no UVs, zeros are copied to the output
			// UV stream.
			NativeArray<float2> inputUVsTmp = new(inputData.vertexCount, Allocator.Temp);
			if (outputUVs && inputUVs)
			{
				inputData.GetUVs(0, inputUVsTmp.Reinterpret<UnityEngine.Vector2>());
			}

			// pool multiple meshes into the same output mesh adjusting indices as necessary
			for (int id = start_id; id < start_id + count; id++)
			{
				SubMeshDescriptor inputSubmesh = inputSubmeshes[id];
				SubMeshDescriptor outputSubmesh = outputSubmeshes[id];
				float4x4 transform = transforms[id];

				NativeArray<float3> inputSubmeshVertices = vertices.GetSubArray(inputSubmesh.firstVertex, inputSubmesh.vertexCount);
				NativeArray<float3> inputSubmeshNormals = normals.GetSubArray(inputSubmesh.firstVertex, inputSubmesh.vertexCount);

				NativeArray<float3> outputVertices = outputData.GetVertexData<float3>(0);
				NativeArray<float3> outputNormals = outputData.GetVertexData<float3>(1);
				NativeArray<float3> outputSubmeshVertices = outputVertices.GetSubArray(outputSubmesh.firstVertex, outputSubmesh.vertexCount);
				NativeArray<float3> outputSubmeshNormals = outputNormals.GetSubArray(outputSubmesh.firstVertex, outputSubmesh.vertexCount);
				float3x2 bounds = new(float.PositiveInfinity, float.NegativeInfinity);
				for (int i = 0; i < outputSubmesh.vertexCount; i++)
				{
					float3 position = mul(transform, float4(inputSubmeshVertices[i], 1)).xyz;
					outputSubmeshVertices[i] = position;

					float3 normal = mul(transform, float4(inputSubmeshNormals[i], 0)).xyz;
					normal = normalize(normal);
					outputSubmeshNormals[i] = normal;

					bounds.c0 = min(bounds.c0, position);
					bounds.c1 = max(bounds.c1, position);
				}
				_bounds[id] = bounds;
				
				// UVs are a additional stream
				if (outputUVs)
				{
					// Copy vertex attributes, empty when the input has none
					var outputUVData = outputData.GetVertexData<float2>(2);
					NativeArray<float2> outputSubmeshUVs = outputUVData.GetSubArray(
						outputSubmesh.firstVertex, outputSubmesh.vertexCount);

					NativeArray<float2> inputSubmeshUVs = inputUVsTmp.GetSubArray(
						inputSubmesh.firstVertex, inputSubmesh.vertexCount);
					outputSubmeshUVs.CopyFrom(
						inputSubmeshUVs.GetSubArray(0, outputSubmesh.vertexCount));
				}

				// submesh.indexStart and submesh.firstedge are internal to the local mesh and globally to the outputData on the MeshDataArray.
				NativeArray<uint> outputIndices = outputData.GetIndexData<uint>();
				NativeArray<uint> outputSubmeshIndices = outputIndices.GetSubArray(outputSubmesh.indexStart, outputSubmesh.indexCount);
				// Unity uses CW winding order
				bool invert = determinant((float3x3)transform) < 0;
				switch(inputData.indexFormat)
				{
					case IndexFormat.UInt16:
						var inputIndices = inputData.GetIndexData<ushort>();
						var inputSubmeshIndices = inputIndices.GetSubArray(inputSubmesh.indexStart, inputSubmesh.indexCount);
						if (invert)
						{
							for (int outputIndex = 0; outputIndex < outputSubmesh.indexCount; outputIndex += 3)
							{
								outputSubmeshIndices[outputIndex+0] = (uint)(inputSubmeshIndices[outputIndex+0] - inputSubmesh.firstVertex + outputSubmesh.firstVertex);
								outputSubmeshIndices[outputIndex+1] = (uint)(inputSubmeshIndices[outputIndex+2] - inputSubmesh.firstVertex + outputSubmesh.firstVertex);
								outputSubmeshIndices[outputIndex+2] = (uint)(inputSubmeshIndices[outputIndex+1] - inputSubmesh.firstVertex + outputSubmesh.firstVertex);
							}
						}
						else // no need to invert
						{
							for (int outputIndex = 0; outputIndex < outputSubmesh.indexCount; outputIndex++)
							{
								outputSubmeshIndices[outputIndex] =
									(uint)(inputSubmeshIndices[outputIndex] - inputSubmesh.firstVertex + outputSubmesh.firstVertex);
							}
						}
						break;
					case IndexFormat.UInt32:
						var inputIndices32 = inputData.GetIndexData<uint>();
						var inputSubmeshIndices32 = inputIndices32.GetSubArray(inputSubmesh.indexStart, inputSubmesh.indexCount);
						if (invert)
						{
							for (int outputIndex = 0; outputIndex < outputSubmesh.indexCount; outputIndex += 3)
							{
								outputSubmeshIndices[outputIndex+0] = (uint)(inputSubmeshIndices32[outputIndex+0] - inputSubmesh.firstVertex + outputSubmesh.firstVertex);
								outputSubmeshIndices[outputIndex+1] = (uint)(inputSubmeshIndices32[outputIndex+2] - inputSubmesh.firstVertex + outputSubmesh.firstVertex);
								outputSubmeshIndices[outputIndex+2] = (uint)(inputSubmeshIndices32[outputIndex+1] - inputSubmesh.firstVertex + outputSubmesh.firstVertex);
							}
						}
						else // no need to invert
						{
							for (int outputIndex = 0; outputIndex < outputSubmesh.indexCount; outputIndex++)
							{
								outputSubmeshIndices[outputIndex] =
									(uint)(inputSubmeshIndices32[outputIndex] - inputSubmesh.firstVertex + outputSubmesh.firstVertex);
							}
						}
						break;
				}
			}
			
			vertices.Dispose();
			normals.Dispose();
			if (outputUVs && inputUVs)
			{
				inputUVsTmp.Dispose();
			}
 		}
 	}
}
}
