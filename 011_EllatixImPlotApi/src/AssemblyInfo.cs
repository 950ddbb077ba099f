// The P/Invokes pass the numerics and pointer structs of other assemblies as they are, blittable.
[assembly: System.Runtime.CompilerServices.DisableRuntimeMarshalling]
