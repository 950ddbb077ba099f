/*
 * Builds a Vulkan vertex input state from binding and attribute descriptions. These are added one
 * by one or derived by reflection from a struct's fields. A static map from CLR types to
 * AttributeInfo supplies each type's byte size, how many consecutive locations it fills and its
 * format under each Behavior, so a field marked FixedPointConversion gets a normalized or scaled
 * format. The add methods return this for chaining, Test and Check validate the lists, and the
 * pointer conversion fills an instance-owned create info with the current lists.
 */
using Ellatix.Collections;
using Ellatix.Memory;
using Ellatix.Numerics;

namespace Ellatix.VulkanApi.Abstractions;

public class VertexInput
{
    /// <summary>
    /// The list pointers and counts are read again on every call, so descriptions added after an
    /// earlier conversion are included. The struct is kept in _createInfo, not on the stack.
    /// </summary>
    private unsafe PtrOwner<VkPipelineVertexInputStateCreateInfo> GetCreateInfo()
    {
        _createInfo.Value = _createInfo.Value with
        {
            VertexBindingDescriptions = Bindings.Ptr,
            VertexAttributeDescriptions = Attributes.Ptr,
            VertexBindingDescriptionCount = (int)Bindings.Count,
            VertexAttributeDescriptionCount = (int)Attributes.Count,
        };
        return _createInfo;
    }

    private PtrOwner<VkPipelineVertexInputStateCreateInfo> _createInfo = new(new VkPipelineVertexInputStateCreateInfo());

    public VertexInput(int bindingCapacity, int attributeCapacity)
    {
        Bindings = new NativeList<VkVertexInputBindingDescription>((ElementCount)bindingCapacity);
        Attributes = new NativeList<VkVertexInputAttributeDescription>((ElementCount)attributeCapacity);
    }

    public VertexInput(Span<VkVertexInputBindingDescription> bindings, Span<VkVertexInputAttributeDescription> attributes)
    {
        Bindings = new NativeList<VkVertexInputBindingDescription>(bindings);
        Attributes = new NativeList<VkVertexInputAttributeDescription>(attributes);
    }

    /// <summary>
    /// Setting Count to zero empties both lists so the instance can be filled again; the next
    /// conversion picks up the new counts.
    /// </summary>
    public void Reset()
    {
        Bindings.Count = 0;
        Attributes.Count = 0;
    }

    /// <summary>
    /// The clone's lists are built from spans over this instance's lists, and the clone gets its
    /// own create info.
    /// </summary>
    public VertexInput Clone()
    {
        return new VertexInput(Bindings.AsSpan(), Attributes.AsSpan());
    }

    public static unsafe implicit operator VkPipelineVertexInputStateCreateInfo*(VertexInput inValue)
    {
        return inValue.GetCreateInfo();
    }

    /// <summary>
    /// The ByteSize stride is narrowed to ByteSize32 because Vulkan stores a binding stride as a
    /// 32-bit value.
    /// </summary>
    public VertexInput AddBinding(int binding, ByteSize stride, VkVertexInputRate vertexInputRate = VkVertexInputRate.Vertex)
    {
        return AddBinding(new VkVertexInputBindingDescription
        {
            Binding = binding,
            Stride = (ByteSize32)stride,
            InputRate = vertexInputRate,
        });
    }

    public VertexInput AddBinding<T>(int binding, VkVertexInputRate vertexInputRate)
    {
        // A registered type's stride is its size times its location count: int gives 4 bytes and
        // short gives 2.
        if (FormatMap.TryGetValue(typeof(T), out var info))
        {
            return AddBinding(binding, info.GetTotalSize(Behavior.None), vertexInputRate);
        }

        // User-defined composite struct: auto-derive binding stride from fields.
        // Honors [FixedPointConversion] for normalized/scaled formats.
        var fields = typeof(T).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        // Example: fields float and ushort give 4 + 2 = 6. A field type missing from FormatMap
        // makes the indexer throw KeyNotFoundException.
        var totalStride = 0;
        foreach (var field in fields)
        {
            var attrInfo = FormatMap[field.FieldType];
            var behavior = (System.Attribute.GetCustomAttribute(field, typeof(FixedPointConversionAttribute)) as FixedPointConversionAttribute)?.Mode ?? Behavior.None;
            totalStride += (int)attrInfo.GetTotalSize(behavior);
        }
        return AddBinding(binding, ByteSize.Of(totalStride), vertexInputRate);
    }

    public VertexInput AddBinding(VkVertexInputBindingDescription binding)
    {
        Bindings.Add(binding);
        return this;
    }

    public VertexInput AddAttribute(int location, int binding, VkFormat format, ByteSize offset = default)
    {
        return AddAttribute(new VkVertexInputAttributeDescription
        {
            Location = location,
            Binding = binding,
            Format = format,
            Offset = (ByteSize32)offset,
        });
    }

    public VertexInput AddAttribute<T>(int location, int binding, ByteSize offset, Behavior mode)
    {
        // An unregistered T throws here, and a mode the type lacks throws in GetFormat, both
        // before any attribute is added.
        var info = FormatMap[typeof(T)];
        var format = info.GetFormat(mode);
        // One attribute is added per location the type fills, all with the same format. A float4x4
        // at location 2 and offset 0 gives locations 2 to 5 at offsets 0, s, 2s and 3s, where s is
        // float4's size.
        for (var i = 0; i < info.Num; i++)
        {
            AddAttribute(location, binding, format, offset);
            // The step is the size of the source type in every mode.
            offset += info.GetBehaviourStride(mode);
            location += 1;
        }
        return this;
    }

    public VertexInput AddAttribute(VkVertexInputAttributeDescription attribute)
    {
        Attributes.Add(attribute);
        return this;
    }

    public VertexInput AddAttributeBinding<T>(int location, int binding, VkVertexInputRate vertexInputRate = VkVertexInputRate.Vertex, Behavior mode = Behavior.None)
    {
        // The binding stride always uses Behavior.None, while the attributes use mode; the sizes
        // are the same in every mode, so the offsets agree with the stride.
        return AddBinding<T>(binding, vertexInputRate).AddAttribute<T>(location, binding, ByteSize.Zero, mode);
    }

    /// <summary>
    /// Adds a VertexInput binding for type T and all its vertex attributes.
    /// </summary>
    /// <param name="firstLocation">Location of first vertex attribute.</param>
    /// <param name="binding">Point to bind to.</param>
    /// <param name="vertexInputRate">Vertex input rate.</param>
    public VertexInput AddBindingWithAttributes<T>(int firstLocation, int binding, VkVertexInputRate vertexInputRate)
    {
        return AddBinding<T>(binding, vertexInputRate).AddAttributes<T>(firstLocation, binding, ByteSize.Zero);
    }

    public VertexInput AddAttributes<T>(int firstLocation, int binding, ByteSize firstOffset)
    {
        // Reads the same public and non-public instance fields as AddBinding<T>, so the offsets
        // advance in step with the stride it computed. Each field continues at the location and
        // offset where the previous field ended. Example: fields float then short from location 0
        // give location 0 at offset 0 and location 1 at offset 4.
        var fields = typeof(T).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        var location = firstLocation;
        var offset = firstOffset;
        foreach (var field in fields)
        {
            var info = FormatMap[field.FieldType];
            var behavior = (System.Attribute.GetCustomAttribute(field, typeof(FixedPointConversionAttribute)) as FixedPointConversionAttribute)?.Mode ?? Behavior.None;
            // GetFormat throws for a mode the field type lacks, such as Normalize on a float
            // field. Attributes already added for earlier fields stay in the list.
            var format = info.GetFormat(behavior);
            for (var i = 0; i < info.Num; i++)
            {
                AddAttribute(location, binding, format, offset);
                offset += info.GetBehaviourStride(behavior);
                location += 1;
            }
        }
        return this;
    }

    /// <summary>
    /// Tests this vertex input for errors that may cause troubles. Use it in a debug
    /// environment.
    /// </summary>
    public Error Test()
    {
        // The first failure found is returned. Bindings are checked first, zero stride before
        // duplicate numbers. Then each attribute is checked for a duplicate location, then for a
        // matching binding and its offset. With both lists empty the result is Ok.
        for (var bindingIdx = 0; bindingIdx < Bindings.Count; bindingIdx++)
        {
            if (Bindings[bindingIdx].Stride == 0)
            {
                return Error.BindingHasZeroStride;
            }

            for (var compareBindingIdx = 0; compareBindingIdx < Bindings.Count; compareBindingIdx++)
            {
                if (bindingIdx == compareBindingIdx)
                {
                    continue;
                }

                if (Bindings[bindingIdx].Binding == Bindings[compareBindingIdx].Binding)
                {
                    return Error.DuplicateBinding;
                }
            }
        }

        for (var attribIdx = 0; attribIdx < Attributes.Count; attribIdx++)
        {
            for (var compareAttribIdx = 0; compareAttribIdx < Attributes.Count; compareAttribIdx++)
            {
                if (attribIdx == compareAttribIdx)
                {
                    continue;
                }

                if (Attributes[attribIdx].Location == Attributes[compareAttribIdx].Location)
                {
                    return Error.DuplicateLocation;
                }
            }

            var found = false;
            for (var bindingIdx = 0; bindingIdx < Bindings.Count; bindingIdx++)
            {
                if (Attributes[attribIdx].Binding != Bindings[bindingIdx].Binding)
                {
                    continue;
                }

                found = true;
                // Only the attribute's start offset is compared, and only with the first binding
                // of the same number: with stride 20, offset 16 passes and offset 20 fails.
                if (Attributes[attribIdx].Offset >= Bindings[bindingIdx].Stride)
                {
                    return Error.OffsetExceedsStride;
                }

                break;
            }

            // Reached when no binding has the attribute's binding number, e.g. an attribute on
            // binding 1 when only binding 0 was added.
            if (!found)
            {
                return Error.AttributeReferencesNonExistentBinding;
            }
        }

        return Error.Ok;
    }

    /// <summary>
    /// Counts the locations the given types fill by summing each field's location count: fields
    /// float and float4x4 give 1 + 4 = 5. GetFields() without flags sees only public fields, unlike
    /// the reflection in AddBinding&lt;T&gt; and AddAttributes&lt;T&gt;, which also reads
    /// non-public instance fields.
    /// </summary>
    public static int Count(params Type[] types)
    {
        var count = 0;
        foreach (var type in types)
        {
            var fields = type.GetFields();
            foreach (var fieldInfo in fields)
            {
                count += FormatMap[fieldInfo.FieldType].Num;
            }
        }
        return count;
    }

    /// <summary>
    /// Tests the definition, and throws an exception if there is an error.
    /// </summary>
    /// <exception cref="InvalidOperationException"></exception>
    public VertexInput Check()
    {
        // Returns this so it can end a chain of adds. The message carries the Error name, e.g.
        // "Invalid vertex input: DuplicateLocation".
        var error = Test();
        if (error != Error.Ok)
        {
            throw new InvalidOperationException($"Invalid vertex input: {error}");
        }

        return this;
    }

    public enum Error
    {
        /// <summary>
        /// There are no errors.
        /// </summary>
        Ok,

        /// <summary>
        /// There is more than one binding with the same binding number.
        /// </summary>
        DuplicateBinding,

        /// <summary>
        /// There are more than one attribute with the same location.
        /// </summary>
        DuplicateLocation,

        /// <summary>
        /// The offset of an attribute exceeds the stride of its binding.
        /// </summary>
        OffsetExceedsStride,

        /// <summary>
        /// An attribute references a non-existent binding.
        /// </summary>
        AttributeReferencesNonExistentBinding,

        /// <summary>
        /// One of the bindings has a stride of zero.
        /// </summary>
        BindingHasZeroStride,
    }

    /// <summary>
    /// Filled by the static constructor and only read after that. The indexer lookups throw
    /// KeyNotFoundException for an unregistered type, while AddBinding&lt;T&gt; uses TryGetValue so
    /// that it can fall back to reflecting over fields.
    /// </summary>
    private static readonly Dictionary<Type, AttributeInfo> FormatMap = new();

    public struct CreateAttributeInfo
    {
        /// <summary>
        /// The constructor has no SetsRequiredMembers, so every object initializer must still set
        /// all four required members; these values are only what the fields hold before the
        /// initializer runs. Undefined marks a mode the type does not support.
        /// </summary>
        public CreateAttributeInfo()
        {
            DefaultFormat = VkFormat.Undefined;
            LayoutCount = 1;
            NormalizedFormat = VkFormat.Undefined;
            ScaledFormat = VkFormat.Undefined;
        }

        /// <summary>
        /// Number of consecutive locations one value fills, each read with the same format, e.g. 4
        /// for the float4x4 entry.
        /// </summary>
        public required int LayoutCount;
        public required VkFormat DefaultFormat;
        public required VkFormat NormalizedFormat;
        public required VkFormat ScaledFormat;
    }

    public class AttributeInfo
    {
        public AttributeInfo(CreateAttributeInfo info, ByteSize inStride)
        {
            _info = info;
            Num = _info.LayoutCount;
            Stride = inStride;
        }

        public readonly int Num;

        /// <summary>
        /// Byte size of the data read at one location, not of the whole value when Num is above 1.
        /// </summary>
        public readonly ByteSize Stride;

        /// <summary>
        /// Gets the number of bytes for a behaviour.
        /// </summary>
        /// <param name="mode">The behaviour to query.</param>
        public ByteSize GetBehaviourStride(Behavior mode)
        {
            // Normalized and scaled formats read the same number of bytes as the source type.
            return Stride;
        }

        public ByteSize GetTotalSize(Behavior mode)
        {
            // Mode has no effect because GetBehaviourStride ignores it, so a value's size is the
            // same in every Behavior. For float4x4 the result is four times float4's size.
            return GetBehaviourStride(mode) * Num;
        }

        public VkFormat GetFormat(Behavior mode)
        {
            // A mode whose registered format is Undefined throws, e.g. Behavior.Scale for int or
            // float.
            var format = GetFormatInternal(mode);
            if (format == VkFormat.Undefined)
            {
                throw new InvalidOperationException($"Format {mode} not supported for this type!");
            }
            return format;
        }

        private VkFormat GetFormatInternal(Behavior mode)
        {
            // Behavior values other than these three throw ArgumentOutOfRangeException before
            // GetFormat reaches its Undefined check.
            return mode switch
            {
                Behavior.None => _info.DefaultFormat,
                Behavior.Normalize => _info.NormalizedFormat,
                Behavior.Scale => _info.ScaledFormat,
                _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null),
            };
        }
        private CreateAttributeInfo _info;

        public static AttributeInfo Make<T>(CreateAttributeInfo info)
            where T : unmanaged
        {
            // Stride comes from T, not from the key the entry is stored under. The float4x4 entry
            // is made with Make<float4>, so its stride is one float4, and LayoutCount 4 covers the
            // rest of the matrix.
            var stride = ByteSize.Of<T>();
            return new AttributeInfo(info, stride);
        }
    }

    /// <summary>
    /// 8-bit and 16-bit integer types get integer, normalized and scaled formats. 32-bit integer
    /// and float types get only their default format, so Normalize and Scale throw for them.
    /// </summary>
    static VertexInput()
    {
        FormatMap[typeof(sbyte)] = AttributeInfo.Make<sbyte>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R8Sint,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.R8Snorm,
            ScaledFormat = VkFormat.R8Sscaled,
        });
        FormatMap[typeof(sbyte2)] = AttributeInfo.Make<sbyte2>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R8G8Sint,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.R8G8Snorm,
            ScaledFormat = VkFormat.R8G8Sscaled,
        });
        FormatMap[typeof(sbyte3)] = AttributeInfo.Make<sbyte3>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R8G8B8Sint,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.R8G8B8Snorm,
            ScaledFormat = VkFormat.R8G8B8Sscaled,
        });
        FormatMap[typeof(sbyte4)] = AttributeInfo.Make<sbyte4>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R8G8B8A8Sint,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.R8G8B8A8Snorm,
            ScaledFormat = VkFormat.R8G8B8A8Sscaled,
        });

        FormatMap[typeof(byte)] = AttributeInfo.Make<byte>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R8Uint,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.R8Unorm,
            ScaledFormat = VkFormat.R8Uscaled,
        });
        FormatMap[typeof(byte2)] = AttributeInfo.Make<byte2>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R8G8Uint,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.R8G8Unorm,
            ScaledFormat = VkFormat.R8G8Uscaled,
        });
        FormatMap[typeof(byte3)] = AttributeInfo.Make<byte3>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R8G8B8Uint,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.R8G8B8Unorm,
            ScaledFormat = VkFormat.R8G8B8Uscaled,
        });
        FormatMap[typeof(byte4)] = AttributeInfo.Make<byte4>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R8G8B8A8Uint,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.R8G8B8A8Unorm,
            ScaledFormat = VkFormat.R8G8B8A8Uscaled,
        });

        FormatMap[typeof(short)] = AttributeInfo.Make<short>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R16Sint,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.R16Snorm,
            ScaledFormat = VkFormat.R16Sscaled,
        });
        FormatMap[typeof(short2)] = AttributeInfo.Make<short2>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R16G16Sint,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.R16G16Snorm,
            ScaledFormat = VkFormat.R16G16Sscaled,
        });

        FormatMap[typeof(short3)] = AttributeInfo.Make<short3>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R16G16B16Sint,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.R16G16B16Snorm,
            ScaledFormat = VkFormat.R16G16B16Sscaled,
        });
        FormatMap[typeof(short4)] = AttributeInfo.Make<short4>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R16G16B16A16Sint,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.R16G16B16A16Snorm,
            ScaledFormat = VkFormat.R16G16B16A16Sscaled,
        });

        FormatMap[typeof(ushort)] = AttributeInfo.Make<ushort>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R16Uint,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.R16Unorm,
            ScaledFormat = VkFormat.R16Uscaled,
        });
        FormatMap[typeof(ushort2)] = AttributeInfo.Make<ushort2>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R16G16Uint,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.R16G16Unorm,
            ScaledFormat = VkFormat.R16G16Uscaled,
        });
        FormatMap[typeof(ushort3)] = AttributeInfo.Make<ushort3>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R16G16B16Uint,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.R16G16B16Unorm,
            ScaledFormat = VkFormat.R16G16B16Uscaled,
        });
        FormatMap[typeof(ushort4)] = AttributeInfo.Make<ushort4>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R16G16B16A16Uint,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.R16G16B16A16Unorm,
            ScaledFormat = VkFormat.R16G16B16A16Uscaled,
        });

        FormatMap[typeof(int)] = AttributeInfo.Make<int>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R32Sint,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.Undefined,
            ScaledFormat = VkFormat.Undefined,
        });
        FormatMap[typeof(int2)] = AttributeInfo.Make<int2>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R32G32Sint,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.Undefined,
            ScaledFormat = VkFormat.Undefined,
        });
        FormatMap[typeof(int3)] = AttributeInfo.Make<int3>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R32G32B32Sint,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.Undefined,
            ScaledFormat = VkFormat.Undefined,
        });
        FormatMap[typeof(int4)] = AttributeInfo.Make<int4>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R32G32B32A32Sint,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.Undefined,
            ScaledFormat = VkFormat.Undefined,
        });

        FormatMap[typeof(uint)] = AttributeInfo.Make<uint>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R32Uint,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.Undefined,
            ScaledFormat = VkFormat.Undefined,
        });
        FormatMap[typeof(uint2)] = AttributeInfo.Make<uint2>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R32G32Uint,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.Undefined,
            ScaledFormat = VkFormat.Undefined,
        });
        FormatMap[typeof(uint3)] = AttributeInfo.Make<uint3>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R32G32B32Uint,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.Undefined,
            ScaledFormat = VkFormat.Undefined,
        });
        FormatMap[typeof(uint4)] = AttributeInfo.Make<uint4>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R32G32B32A32Uint,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.Undefined,
            ScaledFormat = VkFormat.Undefined,
        });

        FormatMap[typeof(float)] = AttributeInfo.Make<float>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R32Sfloat,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.Undefined,
            ScaledFormat = VkFormat.Undefined,
        });
        FormatMap[typeof(float2)] = AttributeInfo.Make<float2>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R32G32Sfloat,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.Undefined,
            ScaledFormat = VkFormat.Undefined,
        });
        FormatMap[typeof(float3)] = AttributeInfo.Make<float3>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R32G32B32Sfloat,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.Undefined,
            ScaledFormat = VkFormat.Undefined,
        });
        FormatMap[typeof(float4)] = AttributeInfo.Make<float4>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R32G32B32A32Sfloat,
            LayoutCount = 1,
            NormalizedFormat = VkFormat.Undefined,
            ScaledFormat = VkFormat.Undefined,
        });
        // A float4x4 field takes four consecutive locations in Count and AddAttributes<T>, and
        // AddAttribute<float4x4> adds four R32G32B32A32Sfloat attributes.
        FormatMap[typeof(float4x4)] = AttributeInfo.Make<float4>(new CreateAttributeInfo
        {
            DefaultFormat = VkFormat.R32G32B32A32Sfloat,
            LayoutCount = 4,
            NormalizedFormat = VkFormat.Undefined,
            ScaledFormat = VkFormat.Undefined,
        });
    }

    /// <summary>
    /// Vertex Input Binding Descriptions
    /// https://www.khronos.org/registry/vulkan/specs/1.0/xhtml/vkspec.html#VkVertexInputBindingDescription
    /// </summary>
    public NativeList<VkVertexInputBindingDescription> Bindings;

    /// <summary>
    /// Descriptions of the vertex attributes.
    /// </summary>
    public NativeList<VkVertexInputAttributeDescription> Attributes;
}
