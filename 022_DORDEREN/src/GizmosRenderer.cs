/*
 * Collects debug gizmo draws (spheres and line segments) on the CPU during a frame and renders
 * them with two Vulkan pipelines. Wireframe shapes such as boxes, circles, arcs, cylinders and
 * capsules are broken into line segments through DrawArc and DrawLine. Spheres are stored as
 * instances of a shared sphere mesh. The per-type counters in _instanceCounts grow with each Draw
 * call, and only ResetInstances clears them, so a frame resets, issues its draws, then calls
 * Render inside the render pass. Render copies each CPU array into the slice of a mapped buffer
 * reserved for the given frame index, then records the draw commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellatix;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN;

/// <summary>
/// Owns per-frame host-visible buffers, one descriptor set, two pipeline layouts and two pipelines,
/// all released in Dispose.
/// </summary>
public class GizmosRenderer : IDisposable
{
   /// <summary>
   /// The color of the debug colliders
   /// </summary>
   public static readonly float4 DebugColliderColor = new(0.3f, 0.9f, 0.45f, 1.0f);

   /// <summary>
   /// The types of gizmos to render
   /// </summary>
   public enum GizmoType
   {
      Sphere,
      Line,
      /// <summary>
      /// Num is not a gizmo. Cast to int, it gives the length of _instanceCounts,
      /// _spherePipelineLayouts, _shaderStages and _pipelines, which are all indexed by this enum.
      /// </summary>
      Num,
   }

   /// <summary>
   /// Looked up by name once at construction. Its index buffer and vertex streams are shared by
   /// every sphere instance.
   /// </summary>
   private readonly MeshReference _sphereMesh;
   private readonly Renderer _renderer;
   private readonly RenderCore.IRenderPassInfo _renderPassInfo;

   // Store a separate buffer of instance data per kind of gizmo
   private BufferEx _sphereInstanceBuffer;
   private BufferEx _wireBoxInstanceBuffer;
   private BufferEx _lineInstanceBuffer;
   /// <summary>
   /// The mappings are created together with their buffers and held until Dispose, and Render
   /// writes through them directly.
   /// </summary>
   private MappedMemory _sphereInstanceMemory;
   private MappedMemory _wireBoxInstanceMemory;
   private MappedMemory _lineInstanceMemory;
   /// <summary>
   /// The pool allows exactly one set, and that set is _descriptorSet, which points at the whole
   /// sphere instance buffer.
   /// </summary>
   private readonly DescriptorPoolEx _descriptorPool;
   private readonly DescriptorSetLayoutEx _descriptorSetLayout;
   private readonly VkDescriptorSet _descriptorSet;
   /// <summary>
   /// The number of frames in flight. Each instance buffer holds this many slices of
   /// MAX_GIZMO_INSTANCES entries, so a frameIndex passed to Render has to lie in [0, _frameCount).
   /// </summary>
   private readonly int _frameCount;

   /// <summary>
   /// The number of segments in a full circle
   /// </summary>
   private const int CIRCLE_SEGMENTS = 12;
   /// <summary>
   /// 131072 entries. This caps spheres per frame and line vertices per frame (at most 65536
   /// segments), and it is also the stride between frame slices.
   /// </summary>
   private const int MAX_GIZMO_INSTANCES = 1024 * 128;

   private string Name => "GizmosRenderer";

   private VertexInput MakeVertexInput() =>
      new VertexInput(2, 2)
         .AddAttributeBinding<float3>(0, 0)
         .AddAttributeBinding<float3>(1, 1);

   /// <summary>
   /// One binding with a float4 attribute at location 0. RenderLines binds _lineInstanceBuffer to
   /// binding 0, offset in steps of four floats per vertex.
   /// </summary>
   private VertexInput MakeLineVertexInput() =>
      new VertexInput(1, 2)
         .AddAttributeBinding<float4>(0, 0);

   private ShaderStages[] _shaderStages;
   private readonly VkPipelineLayout[] _spherePipelineLayouts;
   private VkPipeline[] _pipelines;
   /// <summary>
   /// The entries written so far this frame, per GizmoType. For Line it counts vertices, two per
   /// segment, not segments.
   /// </summary>
   private int[] _instanceCounts;

   /// <summary>
   /// Per-instance data of spheres.
   /// </summary>
   public struct GenericGizmo
   {
      /// <summary>
      /// The field order and types form the element layout of the storage buffer seen at set 1,
      /// binding 0.
      /// </summary>
      public float3 worldPosition;
      public float radius;
      public float4 color;
   };

   /// <summary>
    /// Per-vertex data of lines
    ///
    /// We pack color as 4 u8 to save space in the vertex buffer.
   /// </summary>
   public struct LineGizmoVertex
   {
      public float3 position;
      /// <summary>
      /// Packed by EncodeColor, with red in the lowest byte and alpha in the highest.
      /// </summary>
      public uint color;
   };

   /// <summary>
   /// CPU staging for the current frame. The Draw methods fill it from index 0 up to the matching
   /// count, and Render copies it to the mapped buffer. Entries past the count keep whatever
   /// earlier frames wrote.
   /// </summary>
   private GenericGizmo[] _sphereInstances;
   private LineGizmoVertex[] _lineInstances;

   /// <summary>
   /// The spheres' and lines' instance buffers of every frame in flight, the set that gives the
   /// sphere shader its instances (set 1, after the global bindings) and the two pipelines for the
   /// pass they draw into.
   /// </summary>
   public unsafe GizmosRenderer(Renderer renderer, RenderCore.IRenderPassInfo renderPassInfo, int frameCount)
   {
      _renderer = renderer;
      _renderPassInfo = renderPassInfo;
      _frameCount = frameCount;
      _sphereMesh = ModLibrary.Get<MeshReference>("Sphere")!;
      _sphereInstances = new GenericGizmo[MAX_GIZMO_INSTANCES];
      _lineInstances = new LineGizmoVertex[MAX_GIZMO_INSTANCES];
      _instanceCounts = new int[(int)GizmoType.Num];
      // Both buffers must exist before the descriptor write below, which reads
      // _sphereInstanceBuffer's handle and size.
      CreateSphereInstanceBuffer();
      CreateLineInstanceBuffer();

      var device = renderer.Device;
      // A set layout with one storage buffer visible to vertex shaders. It becomes set 1 of the
      // sphere pipeline layout, after the global set 0.
      VkDescriptorSetLayoutBinding binding = new()
      {
         Binding = 0,
         DescriptorCount = 1,
         DescriptorType = VkDescriptorType.StorageBuffer,
         StageFlags = VkShaderStageFlags.Vertex,
      };
      _descriptorSetLayout = device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo { Bindings = new(ref binding) });
      VkDescriptorPoolSize poolSize = new() { Type = VkDescriptorType.StorageBuffer, DescriptorCount = 1 };
      _descriptorPool = device.CreateDescriptorPool(new() { MaxSets = 1, PoolSizes = new(ref poolSize) });
      _descriptorSet = device.AllocateDescriptorSet(_descriptorPool, _descriptorSetLayout);
      // The range spans every frame slice. The draw picks its slice through firstInstance rather
      // than a descriptor offset, so this set is written once here and never updated.
      VkDescriptorBufferInfo bufferInfo = new() { Buffer = _sphereInstanceBuffer.VkBuffer, Range = _sphereInstanceBuffer.BufferSize };
      VkWriteDescriptorSet write = new()
      {
         DescriptorType = VkDescriptorType.StorageBuffer,
         DstBinding = 0,
         DescriptorCount = 1,
         DstSet = _descriptorSet,
         BufferInfo = &bufferInfo,
      };
      device.UpdateDescriptorSets(new(in write));

      _spherePipelineLayouts = new VkPipelineLayout[(int)GizmoType.Num];
      _spherePipelineLayouts[(int)GizmoType.Sphere] = device.CreatePipelineLayout([GlobalShaderBindings.DescriptorSetLayout, _descriptorSetLayout]);
      // The line layout has no set 1, since lines take their data from a vertex buffer.
      _spherePipelineLayouts[(int)GizmoType.Line] = device.CreatePipelineLayout([GlobalShaderBindings.DescriptorSetLayout]);
      _shaderStages = new ShaderStages[(int)GizmoType.Num];
      _shaderStages[(int)GizmoType.Sphere] = BuildMeshShaderStages(device);
      _shaderStages[(int)GizmoType.Line] = BuildLineShaderStages(device);
      _pipelines = new VkPipeline[(int)GizmoType.Num];
      // BuildPipelines reads the layouts and shader stages filled just above, so it has to come
      // last.
      BuildPipelines(device);
   }

   public enum PrimitiveType
   {
      Box,
      Sphere,
      Cylinder,
      Capsule
   }

   /// <summary>
   /// Add a sphere gizmo to render.
   /// </summary>
   /// <param name="positionEgo">The world-space position of the center.</param>
   /// <param name="radiusMeters">The render sphere's radius.</param>
   public void DrawSphere(float3 positionEgo, float radiusMeters, float4 color)
   {
      int typeIndex = (int)GizmoType.Sphere;
      // Once the buffer is full, further spheres are dropped silently, with no log, until
      // ResetInstances.
      if (_instanceCounts[typeIndex] >= MAX_GIZMO_INSTANCES)
      {
         return;
      }

      var count = _instanceCounts[typeIndex];
      _sphereInstances[count] = new GenericGizmo
      {
         worldPosition = positionEgo,
         radius = radiusMeters,
         color = color,
      };

      _instanceCounts[typeIndex]++;
   }

   /// <summary>
   /// Add a sphere gizmo to render.
   /// </summary>
   /// <param name="positionEgo">The world-space position of the center.</param>
   /// <param name="radiusMeters">The render sphere's radius.</param>
   public void DrawSphere(double3 positionEgo, float radiusMeters, float4 color)
   {
      // Same as the float3 overload, except that each component is narrowed to float, which loses
      // precision on large coordinates.
      int typeIndex = (int)GizmoType.Sphere;
      if (_instanceCounts[typeIndex] >= MAX_GIZMO_INSTANCES)
      {
         return;
      }

      var count = _instanceCounts[typeIndex];
      _sphereInstances[count] = new GenericGizmo
      {
         worldPosition = new float3((float)positionEgo.X, (float)positionEgo.Y, (float)positionEgo.Z),
         radius = radiusMeters,
         color = color,
      };

      _instanceCounts[typeIndex]++;
   }

   public void DrawLine(float3 startEgo, float3 endEgo, float4 color)
   {
      int typeIndex = (int)GizmoType.Line;
      // Each segment writes two vertices, so the check leaves room for index count + 1. Counts
      // stay even, so the last accepted segment starts at MAX_GIZMO_INSTANCES - 2.
      if (_instanceCounts[typeIndex] >= MAX_GIZMO_INSTANCES - 1)
      {
         return;
      }

      var count = _instanceCounts[typeIndex];
      _lineInstances[count] = new LineGizmoVertex
      {
         position = startEgo,
         color = EncodeColor(color),
      };

      _lineInstances[count + 1] = new LineGizmoVertex
      {
         position = endEgo, color = EncodeColor(color),
      };

      // Counts vertices, which the line pipeline consumes in pairs as a line list.
      _instanceCounts[typeIndex] += 2;
   }

   /// <summary>
   /// Narrows both endpoints to float, as the double DrawSphere does, then follows the same
   /// capacity rule.
   /// </summary>
   public void DrawLine(double3 startEgo, double3 endEgo, float4 color)
   {
      int typeIndex = (int)GizmoType.Line;
      if (_instanceCounts[typeIndex] >= MAX_GIZMO_INSTANCES - 1)
      {
         return;
      }

      var count = _instanceCounts[typeIndex];
      _lineInstances[count] = new LineGizmoVertex
      {
         position = new float3((float)startEgo.X, (float)startEgo.Y, (float)startEgo.Z),
         color = EncodeColor(color),
      };

      _lineInstances[count + 1] = new LineGizmoVertex
      {
         position = new float3((float)endEgo.X, (float)endEgo.Y, (float)endEgo.Z),
         color = EncodeColor(color),
      };

      _instanceCounts[typeIndex] += 2;
   }

   public void DrawWirePrimitive(PrimitiveType type, double3 positionEgo, doubleQuat primitive2Ego, double3 dimensions, float4 color)
   {
      // The local unit axes rotated into the world frame. The dimensions read in each case below
      // give these axes their lengths. Box takes X, Y and Z as half-extents. Sphere uses only X,
      // as the radius. Cylinder and Capsule take X as the radius and Y as the half-length along
      // the rotated y axis.
      double3 x = double3.UnitX.Transform(primitive2Ego);
      double3 y = double3.UnitY.Transform(primitive2Ego);
      double3 z = double3.UnitZ.Transform(primitive2Ego);

      switch (type)
      {
         case PrimitiveType.Box:
            DrawWireBox(positionEgo, x * dimensions.X, y * dimensions.Y, z * dimensions.Z, color);
            break;
         case PrimitiveType.Sphere:
            // Three full circles, one per pair of local axes, each drawn with 12 segments.
            DrawCircle(positionEgo, x * dimensions.X, y * dimensions.X, color); // XY
            DrawCircle(positionEgo, y * dimensions.X, z * dimensions.X, color); // YZ
            DrawCircle(positionEgo, z * dimensions.X, x * dimensions.X, color); // XZ
            break;
         case PrimitiveType.Cylinder:
            DrawCylinderSides(positionEgo, x, y, z, dimensions.X, dimensions.Y, color);
            break;
         case PrimitiveType.Capsule:
            // Sides
            DrawCylinderSides(positionEgo, x, y, z, dimensions.X, dimensions.Y, color);

            // poles
            var polePos = positionEgo + (y * dimensions.Y);
            // The caps' centres sit at the two cylinder ends, ±dimensions.Y along the local y
            // axis.
            var poleNeg = positionEgo - (y * dimensions.Y);

            // Each arc runs from angle 0 to π. It starts at pole + axisA·r, passes pole + axisB·r
            // at π/2 and ends at pole − axisA·r. With axisB along +y the top cap bulges away from
            // the body, and the −y arcs do the same at the bottom. A span of π gets round(12/2) =
            // 6 segments.
            DrawArc(polePos, x * dimensions.X, y * dimensions.X, 0, Math.PI, color); // XY
            DrawArc(polePos, z * dimensions.X, y * dimensions.X, 0, Math.PI, color); // ZY
            DrawArc(poleNeg, x * dimensions.X, -y * dimensions.X, 0, Math.PI, color); // XY
            DrawArc(poleNeg, z * dimensions.X, -y * dimensions.X, 0, Math.PI, color); // ZY
            break;
         default:
            // An unknown value is logged and draws nothing.
            DefaultCategory.Log.Warning($"GizmosRenderer: unhandled primitive type {type}");
            break;
      }
   }

   /// <summary>
   /// The half-axis vectors need not be aligned to the world axes; together they span the box from
   /// its centre.
   /// </summary>
   public void DrawWireBox(double3 centerEgo, double3 halfX, double3 halfY, double3 halfZ, float4 color)
   {
      Span<double3> corners = stackalloc double3[8];

      for (int i = 0; i < corners.Length; i++)
      {
         // Bit 0 of i picks the sign of halfX, bit 1 picks halfY and bit 2 picks halfZ. For
         // example, i = 5 (binary 101) gives center + halfX − halfY + halfZ.
         corners[i] = centerEgo
            + (((i & 1) != 0) ? halfX : -halfX)
            + (((i & 2) != 0) ? halfY : -halfY)
            + (((i & 4) != 0) ? halfZ : -halfZ);
      }

      for (int i = 0; i < corners.Length; i++)
      {
         // j takes the values 1, 2 and 4. Corners i and i|j differ along exactly one axis, so they
         // share an edge.
         for (int j = 1; j <= 4; j <<= 1)
         {
            // Drawing only from the corner with bit j clear emits each edge once: 8 corners × 3
            // bits / 2 gives 12 segments, which is 24 vertices.
            if ((i & j) == 0)
               DrawLine(corners[i], corners[i | j], color);
         }
      }
   }

   /// <summary>
   /// x, y and z are unit axes. The cylinder runs along y, and its radius lies in the x–z plane.
   /// </summary>
   public void DrawCylinderSides(double3 centerEgo, double3 x, double3 y, double3 z, double radius, double halfLength, float4 color)
   {
      double3 pos = centerEgo + (y * halfLength);
      double3 neg = centerEgo - (y * halfLength);

      // Endcaps
      DrawCircle(pos, x * radius, z * radius, color);
      DrawCircle(neg, x * radius, z * radius, color);

      // Four straight side lines, at ±x and ±z on the rim, join matching points on the two end
      // circles.
      double3[] offsets = [x * radius, -x * radius, z * radius, -z * radius];

      // Sides
      foreach (var offset in offsets)
      {
         DrawLine(neg + offset, pos + offset, color);
      }
   }

   /// <summary>
   /// A full turn gives DrawArc 12 segments, which is 24 line vertices.
   /// </summary>
   public void DrawCircle(double3 centerEgo, double3 axisA, double3 axisB, float4 color)
   {
      DrawArc(centerEgo, axisA, axisB, 0, 2.0 * Math.PI, color);
   }

   /// <summary>
   /// axisA and axisB set both the orientation and the radius: the point at angle t is center +
   /// axisA·cos t + axisB·sin t. Orthogonal axes of equal length trace a circular arc; unequal ones
   /// trace an elliptic arc.
   /// </summary>
   public void DrawArc(double3 centerEgo, double3 axisA, double3 axisB, double startAngle, double endAngle, float4 color)
   {
      // The segment count scales with the fraction of a full turn covered, rounded, with a floor
      // of 2. So 2π gives 12, π gives 6, and a tiny arc still gets 2. If endAngle is below
      // startAngle the count also falls back to 2, and the arc is traced backwards.
      int segments = int.Max(2, (int)Math.Round((double)CIRCLE_SEGMENTS * (endAngle - startAngle) / (2.0 * Math.PI)));

      // Each pass draws from the previous point to the next, so neighbouring segments share their
      // endpoints exactly.
      double3 lastPoint = centerEgo + axisA * Math.Cos(startAngle) + axisB * Math.Sin(startAngle);
      for (int i = 1; i <= segments; i++)
      {
         // i / segments runs from 1/segments to 1, so the last point lands exactly on endAngle.
         double angle = double.Lerp(startAngle, endAngle, (double)i / segments);
         double3 nextPoint = centerEgo + axisA * Math.Cos(angle) + axisB * Math.Sin(angle);
         DrawLine(lastPoint, nextPoint, color);
         lastPoint = nextPoint;
      }
   }

   /// <summary>
   /// Each channel is scaled by 255 and truncated, not rounded. For example, 0.9 becomes 229.
   /// Channels are meant to lie in [0, 1].
   /// </summary>
   private uint EncodeColor(float4 color)
   {
      byte r = (byte)(color.X * 255);
      byte g = (byte)(color.Y * 255);
      byte b = (byte)(color.Z * 255);
      byte a = (byte)(color.W * 255);

      // Alpha goes in the top byte and red in the lowest, so opaque red (1, 0, 0, 1) encodes as
      // 0xFF0000FF.
      return ((uint)a << 24) | ((uint)b << 16) | ((uint)g << 8) | ((uint)r);
   }

   /// <summary>
   /// Call after this frame's Draw calls, inside the render pass the pipelines were set up for.
   /// Spheres are recorded before lines.
   /// </summary>
   public void Render(CommandBuffer commandBuffer, Viewport viewport, int frameIndex)
   {
      using var _ = commandBuffer.TagRegion(Profiler.GpuTag.Gizmos);
      RenderSpheres(commandBuffer, viewport, frameIndex);
      RenderLines(commandBuffer, viewport, frameIndex);
   }

   /// <summary>
   /// Render the render sphere
   /// </summary>
   public void RenderSpheres(CommandBuffer commandBuffer, Viewport viewport, int frameIndex)
   {
      // Nothing is copied or recorded when no spheres were added.
      if (_instanceCounts[(int)GizmoType.Sphere] == 0)
      {
         return;
      }

      using var _ = commandBuffer.TagRegion(Profiler.GpuTag.GizmoSpheres);

      // Each frame index owns a slice of MAX_GIZMO_INSTANCES entries. Writing this frame's slice
      // leaves alone the data that other frames in flight may still be reading.
      Span<GenericGizmo> instances = _sphereInstanceMemory
         .Offset(ByteSize.Of<GenericGizmo>(frameIndex * MAX_GIZMO_INSTANCES))
         .AsSpan<GenericGizmo>();
      // The whole staging array is copied, not just this frame's count. Stale entries past the
      // count are not drawn, because the instance count of the draw stops at the count.
      _sphereInstances.CopyTo(instances);

      // Index buffer and vertex streams come from the shared mesh. Position, radius and colour per
      // instance come only from the storage buffer.
      _sphereMesh.DeviceMesh.BindIndices(commandBuffer);
      // Position and Uv0 go to bindings 0 and 1, the two float3 bindings declared by
      // MakeVertexInput.
      _sphereMesh.DeviceMesh.BindVertexStream(commandBuffer, RenderCore.MeshAttribute.Position, 0);
      _sphereMesh.DeviceMesh.BindVertexStream(commandBuffer, RenderCore.MeshAttribute.Uv0, 1);

      // Bind the descriptor sets (matrices) to the pipeline
      commandBuffer.BindDescriptorSets(
         pipelineBindPoint: VkPipelineBindPoint.Graphics,
         layout: _spherePipelineLayouts[(int)GizmoType.Sphere],
         firstSet: 0,
         descriptorSets: [GlobalShaderBindings.DescriptorSet, _descriptorSet],
         dynamicOffsets: [GlobalShaderBindings.DynamicOffset(viewport.Index)]);

      // Bind the pipeline
      commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, _pipelines[(int)GizmoType.Sphere]);

      // The draw below uses firstInstance = frameIndex × MAX_GIZMO_INSTANCES, so the instance
      // index in the shader lands in this frame's slice of the storage buffer bound as set 1.
      Program.SetViewport(commandBuffer);

      // Draw the meshes
      commandBuffer.DrawIndexed(
         _sphereMesh.DeviceMesh.IndexCount,
         _instanceCounts[(int)GizmoType.Sphere],
         firstIndex: 0,
         vertexOffset: 0,
         firstInstance: frameIndex * MAX_GIZMO_INSTANCES);
   }

   public void RenderLines(CommandBuffer commandBuffer, Viewport viewport, int frameIndex)
   {
      if (_instanceCounts[(int)GizmoType.Line] == 0)
      {
         return;
      }

      using var _ = commandBuffer.TagRegion(Profiler.GpuTag.GizmoLines);

      Span<LineGizmoVertex> instances = _lineInstanceMemory
         .Offset(ByteSize.Of<LineGizmoVertex>(frameIndex * MAX_GIZMO_INSTANCES))
         .AsSpan<LineGizmoVertex>();
      // As with spheres, the whole array goes into this frame's slice, and only the first count
      // vertices are drawn.
      _lineInstances.CopyTo(instances);

      // Bind the instances buffer
      var offset = frameIndex * MAX_GIZMO_INSTANCES * ByteSize.Of<float>(4); // Offset into instance buffer
      // Unlike spheres, lines select their slice through the bind offset, four floats per vertex
      // from the buffer start. So the draw below starts at firstVertex 0 and draws the vertex
      // count as one instance.
      commandBuffer.BindVertexBuffer(0, _lineInstanceBuffer, offset);

      // Bind the descriptor sets (attribs) to the pipeline
      commandBuffer.BindDescriptorSets(
         pipelineBindPoint: VkPipelineBindPoint.Graphics,
         layout: _spherePipelineLayouts[(int)GizmoType.Line],
         firstSet: 0,
         descriptorSets: [GlobalShaderBindings.DescriptorSet],
         dynamicOffsets: [GlobalShaderBindings.DynamicOffset(viewport.Index)]);

      // Bind the pipeline
      commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, _pipelines[(int)GizmoType.Line]);

      Program.SetViewport(commandBuffer);

      // Draw the meshes
      commandBuffer.Draw(
         _instanceCounts[(int)GizmoType.Line],
         instanceCount: 1,
         firstVertex: 0,
         firstInstance: 0);
   }

   /// <summary>
   /// Host-visible and host-coherent, so CPU writes through the mapping need no explicit flush. It
   /// is sized for every frame in flight.
   /// </summary>
   private void CreateSphereInstanceBuffer()
   {
      _sphereInstanceBuffer = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
      {
         Name = "Gizmo sphere instances",
         BufferUsage =
            VkBufferUsageFlags.StorageBuffer, // store instance data for all sphere gizmos that will be drawn
         BufferSize = ByteSize.Of<GenericGizmo>(MAX_GIZMO_INSTANCES * _frameCount),
         AllocRequiredProperties = VkMemoryPropertyFlags.HostCoherent | VkMemoryPropertyFlags.HostVisible,
      });

      _sphereInstanceMemory = _sphereInstanceBuffer.Map();
   }

   private void CreateWireBoxInstanceBuffer()
   {
      _wireBoxInstanceBuffer = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
      {
         Name = "Gizmo wire box instances",
         BufferUsage =
            VkBufferUsageFlags.StorageBuffer, // store instance data for all wire box gizmos that will be drawn
         BufferSize = ByteSize.Of<GenericGizmo>(MAX_GIZMO_INSTANCES * _frameCount),
         AllocRequiredProperties = VkMemoryPropertyFlags.HostCoherent | VkMemoryPropertyFlags.HostVisible,
      });

      _wireBoxInstanceMemory = _wireBoxInstanceBuffer.Map();
   }

   /// <summary>
   /// Created as a vertex buffer rather than a storage buffer, because line vertices feed the input
   /// assembler directly.
   /// </summary>
   private void CreateLineInstanceBuffer()
   {
      _lineInstanceBuffer = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
      {
         Name = "Gizmo line instances",
         BufferUsage =
            VkBufferUsageFlags.VertexBuffer, // store vertices for all lines gizmos that will be drawn
         BufferSize = ByteSize.Of<LineGizmoVertex>(MAX_GIZMO_INSTANCES * _frameCount),
         AllocRequiredProperties = VkMemoryPropertyFlags.HostCoherent | VkMemoryPropertyFlags.HostVisible,
      });

      _lineInstanceMemory = _lineInstanceBuffer.Map();
   }

   /// <summary>
   /// Both pipelines share the dynamic state, viewport state, reverse-Z depth test and write, and
   /// alpha blending. The sphere pipeline draws filled triangles with back-face culling; the line
   /// pipeline draws a line list with no culling.
   /// </summary>
   private unsafe void BuildPipelines(Device device)
   {
      var vertexInput = MakeVertexInput();

      var createInfo = new VkGraphicsPipelineCreateInfo
      {
         Layout = _spherePipelineLayouts[(int)GizmoType.Sphere],
         StageCount = _shaderStages[(int)GizmoType.Sphere].Count,
         Stages = _shaderStages[(int)GizmoType.Sphere],
         DynamicState = _renderer.DynamicStateInfo,
         ViewportState = _renderer.ViewportState,
         VertexInputState = vertexInput,
         InputAssemblyState = Presets.InputAssembly.TriangleList,
         RasterizationState = Presets.Rasterization.Fill.CullBack,
         DepthStencilState = RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
         ColorBlendState = Presets.BlendState.BlendColorAlpha,
      };

      // createInfo is passed by reference, so the render pass info can adjust it before the
      // pipeline is created.
      _renderPassInfo.SetupGraphicsPipeline(ref createInfo);
      _pipelines[(int)GizmoType.Sphere] =
         _renderer.Device.CreateGraphicsPipeline(new VkPipelineCache(), createInfo);

      vertexInput = MakeLineVertexInput();
      createInfo = new VkGraphicsPipelineCreateInfo
      {
         Layout = _spherePipelineLayouts[(int)GizmoType.Line],
         StageCount = _shaderStages[(int)GizmoType.Line].Count,
         Stages = _shaderStages[(int)GizmoType.Line],
         DynamicState = _renderer.DynamicStateInfo,
         ViewportState = _renderer.ViewportState,
         VertexInputState = vertexInput,
         InputAssemblyState = Presets.InputAssembly.LineList,
         RasterizationState = Presets.Rasterization.Fill.CullNone,
         DepthStencilState = RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
         ColorBlendState = Presets.BlendState.BlendColorAlpha,
      };

      _renderPassInfo.SetupGraphicsPipeline(ref createInfo);
      _pipelines[(int)GizmoType.Line] =
         _renderer.Device.CreateGraphicsPipeline(new VkPipelineCache(), createInfo);
   }

   /// <summary>
   /// Re-create the shader stages and pipelines.
   /// </summary>
   public void RebuildFrameResources(Device device)
   {
      // The old pipelines are destroyed before new ones are built, so no submitted command buffer
      // may still be using them when this is called.
      for (int i = 0; i < _pipelines.Length; i++)
         _renderer.Device.DestroyPipeline(_pipelines[i]);

      // Shader stages are created again from the named shader references. Pipeline layouts,
      // descriptor objects and buffers are kept as they are.
      _shaderStages[(int)GizmoType.Sphere] = BuildMeshShaderStages(device);
      _shaderStages[(int)GizmoType.Line] = BuildLineShaderStages(device);

      BuildPipelines(device);
   }

   /// <summary>
   /// Must be called each frame to clear rendering instances.
   /// </summary>
   public void ResetInstances()
   {
      // Only the counts are zeroed. The staging arrays keep their old contents, which draws never
      // reach because they stop at the counts.
      for (int i = 0; i < _instanceCounts.Length; i++)
      {
         _instanceCounts[i] = 0;
      }
   }

   private ShaderStages BuildMeshShaderStages(Device device)
      => RenderCore.RenderTechnique.CreateShaderStages(
         device,
         [ModLibrary.Get<ShaderReference>("DebugGizmoMeshVert"),
            ModLibrary.Get<ShaderReference>("DebugGizmoFrag")]
      );

   private ShaderStages BuildLineShaderStages(Device device)
      => RenderCore.RenderTechnique.CreateShaderStages(
         device,
         [ModLibrary.Get<ShaderReference>("DebugGizmoLineVert"),
            ModLibrary.Get<ShaderReference>("DebugGizmoFrag")]
      );

   /// <summary>
   /// Buffers are unmapped before they are disposed, and pipelines are destroyed before their
   /// layouts.
   /// </summary>
   public unsafe void Dispose()
   {
      // Free device resources
      if (_sphereInstanceMemory.MapPtr != 0)
      {
         _sphereInstanceMemory.Unmap();
      }

      if (_lineInstanceMemory.MapPtr != 0)
      {
         _lineInstanceMemory.Unmap();
      }

      if (_wireBoxInstanceMemory.MapPtr != 0)
      {
         _wireBoxInstanceMemory.Unmap();
      }

      var device = _renderer.Device;
      _sphereInstanceBuffer.Dispose();
      _lineInstanceBuffer.Dispose();
      _descriptorSetLayout.Dispose();
      _descriptorPool.Dispose();

      for (int i = 0; i < _pipelines.Length; i++)
         device.DestroyPipeline(_pipelines[i]);

      for (int i = 0; i < _spherePipelineLayouts.Length; i++)
         device.DestroyPipelineLayout(_spherePipelineLayouts[i]);
   }
}
