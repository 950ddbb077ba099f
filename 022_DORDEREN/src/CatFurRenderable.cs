/*
 * Draws fur as stacked shells over chosen submeshes of an animated model. The constructor
 * registers each chosen mesh with the main bucket system, and also with the raytraced fur renderer
 * and the opaque pre-pass bucket system when those exist. It keeps one handle array per path and a
 * material index per submesh. Draw submits one instance per shell and submesh, to the pre-pass
 * first when it has one, then to the raytraced or the regular handles. GetGravity keeps a
 * spring-damped follower of one bone, whose velocity plus a downward sag gives a fur offset, and
 * Dispose unregisters every handle.
 */
using System;
using Ellatix.Numerics;
using RenderCore.Animation;
using RenderCore.Systems;

namespace DORDEREN
{
	public class CatFurRenderable : IModelDrawer, IDisposable
	{
		public bool Visible { get; set; } = true;
		public readonly IMeshRenderer<InstanceData> MeshRenderer;
		/// <summary>
		/// Optional; when null no pre-pass handles are registered and Draw skips the pre-pass
		/// submission.
		/// </summary>
		private readonly IMeshRenderer<InstanceData> _prePassRenderer;

		public readonly GltfPbrAssetRef GltfAssetRef;
		public readonly MeshBucketHandle[] MeshBucketHandles;
		/// <summary>
		/// Empty when no raytraced fur renderer existed at construction; Draw treats a non-empty
		/// array as a precondition for the raytraced path.
		/// </summary>
		public readonly MeshBucketHandle[] RaytracedMeshBucketHandles;
		public readonly MeshBucketHandle[] PrePassMeshBucketHandles;
		public readonly IAnimatedRenderable TargetRenderable;
		/// <summary>
		/// Bindless material handle per submesh, in the same order as the handle arrays; written
		/// into each instance's X component.
		/// </summary>
		protected readonly int[] MaterialIndices;

		public int ShellCount = 1;
		public float ShellDepth = 0.1f;
		public float FurSag = 0.0f;
		private float _scale = 1.0f;
		public float VelocityScale = 1.0f;

		/// <summary>
		/// Null until the first GetGravity call, which seeds it with the bone position so the
		/// spring starts at rest there.
		/// </summary>
		private float3? _prevPos;
		private float3 _velocity;
		private double _prevTime;

		/// <summary>
		/// Creates a renderable for the specified meshes from the target. Will register the GltfAssetRef.Meshes with the mesh renderer.
		/// </summary>
		public CatFurRenderable(IMeshRenderer<InstanceData> renderer, IAnimatedRenderable target, int[] subMeshTargets, GpuObjectAssetRef material = null, IMeshRenderer<InstanceData> prePassRenderer = null)
		{
			TargetRenderable = target;
			MeshRenderer = renderer;
			_prePassRenderer = prePassRenderer;

			GltfAssetRef = TargetRenderable.GltfAssetRef;
			MeshBucketHandles = new MeshBucketHandle[subMeshTargets.Length];
			PrePassMeshBucketHandles = new MeshBucketHandle[subMeshTargets.Length];
			MaterialIndices = new int[subMeshTargets.Length];

			var raytracedRenderer = Program.Instance.CharacterRenderResources.FurRendererRaytraced;
			RaytracedMeshBucketHandles = raytracedRenderer is not null
				? new MeshBucketHandle[subMeshTargets.Length]
				: Array.Empty<MeshBucketHandle>();

			var prePassSys = Program.Instance.SuperMeshRenderSystem.OpaquePrePassBucketSystem;

			for (int i = 0; i < subMeshTargets.Length; i++)
			{
				var mesh = GltfAssetRef.Meshes[subMeshTargets[i]];

				MeshBucketHandles[i] = renderer.MeshBucketSystem.RegisterMesh(mesh, renderer);
				if (raytracedRenderer is not null)
					RaytracedMeshBucketHandles[i] = renderer.MeshBucketSystem.RegisterMesh(mesh, raytracedRenderer);
				if (_prePassRenderer is not null)
					PrePassMeshBucketHandles[i] = prePassSys.RegisterMesh(mesh, _prePassRenderer);

				// A given material overrides every submesh; otherwise each submesh uses the handle
				// of its own glTF material.
				MaterialIndices[i] = material is not null ? material.Handle : GltfAssetRef.Materials[GltfAssetRef.MaterialIndices[subMeshTargets[i]]].Handle;
			}
		}

		private float3 GetGravity()
		{
			var time = Program.GetPlayerTime();
			// Clamped to 0.5 s so a long pause between calls cannot make the spring jump.
			var deltaTime = float.Min((float)(time - _prevTime), 0.5f);
			_prevTime = time;
			int spineHipIndex = 66;
			var targetPos = TargetRenderable.GetBonePosition(spineHipIndex);

			if (_prevPos is null)
			{
				_prevPos = targetPos;
				float3 scale;
				float4x4.Decompose(TargetRenderable.Transform, out scale, out var _, out var _);
				// Only the X scale of the model transform is kept, read once on the first call,
				// and used to scale the velocity.
				_scale = scale.X;
			}

			var pos = _prevPos.Value;

			AnimationUtils.SpringDamperExact(ref pos, ref _velocity, targetPos, float3.Zero, 2.0f, 0.2f, deltaTime);

			_prevPos = pos;

			// The negated velocity makes the fur trail the motion, and FurSag pulls it further
			// down along Y.
			return -_velocity * _scale * VelocityScale - float3.UnitY * FurSag;
		}

		public float3 GetPosition() => _prevPos ?? float3.Zero;

		private float RatioOffset()
		{
			// Clamped at 0.1; for example ShellCount 16 gives 0.3614 - 0.1257 = 0.2357, while
			// ShellCount 4 gives a negative value and so 0.1.
			return float.Max((float)(0.3614 - 2.011 / ShellCount), 0.1f);
		}

		private void SubmitShells(MeshBucketHandle[] handles, IMeshBucketSystem<InstanceData> bucketSys, float ratio, float shellGap)
		{
			var instance = new InstanceData()
			{
				model = TargetRenderable.Transform,
				data = new float4(0.0f, (float)TargetRenderable.AnimationIndex, 0.0f, 0.0f)
			};

			// Counts down from ShellCount to 2, so shell 1 is not submitted and ShellCount 1 draws
			// nothing; Z and W grow linearly with the shell number.
			for (int shell = ShellCount; shell > 1; shell--)
			{
				instance.data.Z = ratio * shell;
				instance.data.W = shellGap * shell;

				for (int i = 0; i < handles.Length; i++)
				{
					instance.data.X = MaterialIndices[i];
					bucketSys.DrawMeshInstance(handles[i], instance);
				}
			}
		}

		public void Draw()
		{
			if (!Visible || MeshBucketHandles.Length == 0) return;

			// With ShellCount 16 and ShellDepth 0.1, ratio = 0.2357 / 16 ≈ 0.0147 and shellGap =
			// 0.00625, so shell 16 gets Z ≈ 0.2357 and W = 0.1.
			float ratio = RatioOffset() / ShellCount;
			float shellGap = ShellDepth / ShellCount;

			if (_prePassRenderer is not null && ShellCount > 1)
				SubmitShells(PrePassMeshBucketHandles,
					Program.Instance.SuperMeshRenderSystem.OpaquePrePassBucketSystem,
					ratio, shellGap);

			// Raytraced handles are used only when they exist, raytracing is active, and the main
			// viewport in IVA mode is the one being rendered.
			var handles = RaytracedMeshBucketHandles.Length > 0 &&
				Program.Instance.IsRaytracingActive &&
				Program.RenderedViewport == Program.MainViewport &&
				Program.MainViewport.Mode == CameraMode.IVA
				? RaytracedMeshBucketHandles : MeshBucketHandles;

			SubmitShells(handles, MeshRenderer.MeshBucketSystem, ratio, shellGap);
		}

		public void Dispose()
		{
			var bucketSys = MeshRenderer.MeshBucketSystem;
			foreach (var handle in MeshBucketHandles)
				bucketSys.UnregisterMesh(handle);
			// Raytraced handles were registered with the main renderer's bucket system, so they
			// are removed from that same system.
			foreach (var handle in RaytracedMeshBucketHandles)
				bucketSys.UnregisterMesh(handle);
			if (_prePassRenderer is not null)
			{
				var prePassSys = Program.Instance.SuperMeshRenderSystem.OpaquePrePassBucketSystem;
				foreach (var handle in PrePassMeshBucketHandles)
					prePassSys.UnregisterMesh(handle);
			}
		}
	}
}
