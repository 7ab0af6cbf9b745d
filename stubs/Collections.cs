// Stand-in for Unity's Collections, Jobs and Burst packages, written for this project: only what src/ calls.
// Copies of a native container share one buffer, as a job's copies do; a scheduled job runs at once.
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
	public enum Allocator
	{
		Temp,
		Persistent
	}

	public enum NativeArrayOptions
	{
		ClearMemory
	}

	public class ReadOnlyAttribute : Attribute
	{
	}

	public class WriteOnlyAttribute : Attribute
	{
	}

	public struct NativeArray<T> : IDisposable where T : struct
	{
		T[] buffer;

		public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
		{
			buffer = new T[length];
		}

		internal NativeArray(T[] array)
		{
			buffer = array;
		}

		public int Length => buffer.Length;

		public T this[int index]
		{
			get => buffer[index];
			set => buffer[index] = value;
		}

		public T[] ToArray() => (T[])buffer.Clone();

		public void Dispose() => buffer = null;
	}

	public struct NativeList<T> : IDisposable where T : struct
	{
		List<T> list;

		public NativeList(Allocator allocator)
		{
			list = new List<T>();
		}

		public int Length => list.Count;

		public T this[int index]
		{
			get => list[index];
			set => list[index] = value;
		}

		public void Add(T value) => list.Add(value);
		public void RemoveAt(int index) => list.RemoveAt(index);
		public void Clear() => list.Clear();
		public NativeArray<T> AsArray() => new NativeArray<T>(list.ToArray());
		public T[] ToArray() => list.ToArray();
		public void Dispose() => list = null;
	}
}

namespace Unity.Jobs
{
	public interface IJob
	{
		void Execute();
	}

	public interface IJobParallelFor
	{
		void Execute(int index);
	}

	// every job has run by the time its handle is handed back
	public struct JobHandle
	{
		public bool IsCompleted => true;

		public void Complete()
		{
		}
	}

	public static class IJobExtensions
	{
		public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob
		{
			dependsOn.Complete();
			jobData.Execute();
			return default;
		}

		public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default)
			where T : struct, IJobParallelFor
		{
			dependsOn.Complete();
			for (int i = 0; i < arrayLength; i++)
			{
				jobData.Execute(i);
			}
			return default;
		}
	}
}

namespace Unity.Burst
{
	public class BurstCompileAttribute : Attribute
	{
	}
}
