/*
 * Holds a local position, scale and rotation with an optional parent. World values are derived by
 * walking the parent chain on every access, and nothing is cached. GetMatrix composes scale,
 * rotation and translation and then multiplies in the parent's matrix, so any change to an
 * ancestor shows immediately.
 */
using Ellatix.Numerics;

namespace Core;

public class Transform
{
	public Transform? Parent = null;
	public float3 LocalPosition = float3.Zero;
	public float3 LocalScale = float3.One;
	public floatQuat LocalRotation = floatQuat.Identity;

	public float3 WorldPosition
	{
		get
		{
			if (Parent != null)
			{
				// Uses the parent's full matrix, so the parent's scale and rotation also move this
				// position.
				return float3.Transform(LocalPosition, Parent.GetMatrix());
			}

			return LocalPosition;
		}
	}

	public float3 WorldScale
	{
		get
		{
			if (Parent != null)
			{
				// Componentwise product of scales that does not take rotation into account.
				return Parent.WorldScale * LocalScale;
			}

			return LocalScale;
		}
	}

	public floatQuat WorldRotation
	{
		get
		{
			if (Parent != null)
			{
				return Parent.WorldRotation * LocalRotation;
			}

			return LocalRotation;
		}
	}

	public float3 GetForward()
	{
		return float3.Transform(World.Forward, WorldRotation);
	}

	public float3 GetRight()
	{
		return float3.Transform(World.Right, WorldRotation);
	}

	public float3 GetUp()
	{
		return float3.Transform(World.Up, WorldRotation);
	}

	public float4x4 GetMatrix()
	{
		var scaleMatrix = float4x4.CreateScale(LocalScale);
		var rotationMatrix = float4x4.CreateFromQuaternion(LocalRotation);
		var translationMatrix = float4x4.CreateTranslation(LocalPosition);

		var matrix = scaleMatrix * rotationMatrix * translationMatrix;
		if (Parent != null)
		{
			// Recurses once per ancestor.
			matrix *= Parent.GetMatrix();
		}

		return matrix;
	}
	
	public void SetMatrix(float4x4 matrix)
	{
		float3 scale = new();
		floatQuat rotation = new();
		float3 translation = new();
		// Only the local fields are set, so any matrix passed here is taken as local to the
		// parent.
		float4x4.Decompose(matrix, out scale, out rotation, out translation);
		LocalScale = scale;
		LocalRotation = rotation;
		LocalPosition = translation;
	}

	public void LookAt(float3 position, float3 target, float3 up)
	{
		LocalPosition = position;
		LookAt(target, up);
	}

	/// <summary>
	/// Builds a basis with forward along -Z, matching World.Forward, from LocalPosition and
	/// ignoring the parent. If up is parallel to the view direction, the cross product is zero.
	/// </summary>
	public void LookAt(float3 target, float3 up)
	{
		var forward = float3.Normalize(target - LocalPosition);
		var right = float3.Normalize(float3.Cross(forward, up));
		var newUp = float3.Cross(right, forward);

		LocalRotation = floatQuat.CreateFromRotationMatrix(new float4x4(
			right.X, right.Y, right.Z, 0,
			newUp.X, newUp.Y, newUp.Z, 0,
			-forward.X, -forward.Y, -forward.Z, 0,
			0, 0, 0, 1
		));
	}

	public void Translate(float3 translation)
	{
		LocalPosition += translation;
	}

	public void Rotate(floatQuat rotation)
	{
		LocalRotation *= rotation;
	}

	public void Rotate(float3 axis, float angle)
	{
		LocalRotation *= floatQuat.CreateFromAxisAngle(axis, angle);
	}

	public void ScaleBy(float3 scale)
	{
		LocalScale *= scale;
	}

	public void ScaleBy(float scale)
	{
		LocalScale *= scale;
	}

	/// <summary>
	/// Keeps Parent.
	/// </summary>
	public void Reset()
	{
		LocalPosition = float3.Zero;
		LocalScale = float3.One;
		LocalRotation = floatQuat.Identity;
	}
}
