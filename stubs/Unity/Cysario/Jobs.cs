// Stand-in for Unity's job system (Unity.Jobs), Burst (Unity.Burst) and profiler markers
// (Unity.Profiling): a parallel-for job runs at once on the calling thread when scheduled, then
// its [DeallocateOnJobCompletion] containers and the Temp memory it kept are freed; Burst and
// profiling do nothing.
using System;
using System.Reflection;
using Unity.Collections;

namespace Unity.Jobs
{
    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    /// <summary>A scheduled job; here it has already run when Schedule returns.</summary>
    public struct JobHandle
    {
        public bool IsCompleted => true;

        public void Complete()
        {
        }
    }

    public static class IJobParallelForExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        {
            for (int l_index = 0; l_index < arrayLength; l_index++)
            {
                jobData.Execute(l_index);
            }
            foreach (FieldInfo l_field in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                object l_value = l_field.GetValue(jobData);
                if (l_field.IsDefined(typeof(DeallocateOnJobCompletionAttribute)) && l_value is IDisposable l_container)
                {
                    l_container.Dispose();
                }
                else if (l_value is ITempMemory l_temp && l_temp.IsTemp)
                {
                    // Temp memory lives as long as the job that allocated it.
                    l_temp.Dispose();
                }
            }
            return default;
        }
    }
}

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method)]
    public sealed class BurstCompileAttribute : Attribute
    {
        public bool CompileSynchronously { get; set; }
    }
}
