// Stand-in for the Unity.Entities lambda delegates and the ForEach/WithAll/WithAny/WithNone overloads that src/ uses (generated).
using Unity.Entities.UniversalDelegates;

namespace Unity.Entities.UniversalDelegates
{
    public delegate void I<T0>(in T0 t0);

    public delegate void R<T0>(ref T0 t0);

    public delegate void V<T0>(T0 t0);

    public delegate void II<T0, T1>(in T0 t0, in T1 t1);

    public delegate void RI<T0, T1>(ref T0 t0, in T1 t1);

    public delegate void RR<T0, T1>(ref T0 t0, ref T1 t1);

    public delegate void VI<T0, T1>(T0 t0, in T1 t1);

    public delegate void VR<T0, T1>(T0 t0, ref T1 t1);

    public delegate void VV<T0, T1>(T0 t0, T1 t1);

    public delegate void III<T0, T1, T2>(in T0 t0, in T1 t1, in T2 t2);

    public delegate void RII<T0, T1, T2>(ref T0 t0, in T1 t1, in T2 t2);

    public delegate void VII<T0, T1, T2>(T0 t0, in T1 t1, in T2 t2);

    public delegate void VRI<T0, T1, T2>(T0 t0, ref T1 t1, in T2 t2);

    public delegate void VRR<T0, T1, T2>(T0 t0, ref T1 t1, ref T2 t2);

    public delegate void VVI<T0, T1, T2>(T0 t0, T1 t1, in T2 t2);

    public delegate void VVR<T0, T1, T2>(T0 t0, T1 t1, ref T2 t2);

    public delegate void VVV<T0, T1, T2>(T0 t0, T1 t1, T2 t2);

    public delegate void VIII<T0, T1, T2, T3>(T0 t0, in T1 t1, in T2 t2, in T3 t3);

    public delegate void VRII<T0, T1, T2, T3>(T0 t0, ref T1 t1, in T2 t2, in T3 t3);

    public delegate void VRRR<T0, T1, T2, T3>(T0 t0, ref T1 t1, ref T2 t2, ref T3 t3);

    public delegate void VVII<T0, T1, T2, T3>(T0 t0, T1 t1, in T2 t2, in T3 t3);

    public delegate void VVRI<T0, T1, T2, T3>(T0 t0, T1 t1, ref T2 t2, in T3 t3);

    public delegate void VVRR<T0, T1, T2, T3>(T0 t0, T1 t1, ref T2 t2, ref T3 t3);

    public delegate void IIIII<T0, T1, T2, T3, T4>(in T0 t0, in T1 t1, in T2 t2, in T3 t3, in T4 t4);

    public delegate void VIIII<T0, T1, T2, T3, T4>(T0 t0, in T1 t1, in T2 t2, in T3 t3, in T4 t4);

    public delegate void VRRRI<T0, T1, T2, T3, T4>(T0 t0, ref T1 t1, ref T2 t2, ref T3 t3, in T4 t4);

    public delegate void VVIII<T0, T1, T2, T3, T4>(T0 t0, T1 t1, in T2 t2, in T3 t3, in T4 t4);

    public delegate void VVRRR<T0, T1, T2, T3, T4>(T0 t0, T1 t1, ref T2 t2, ref T3 t3, ref T4 t4);

    public delegate void VVVII<T0, T1, T2, T3, T4>(T0 t0, T1 t1, T2 t2, in T3 t3, in T4 t4);

    public delegate void VIIIII<T0, T1, T2, T3, T4, T5>(T0 t0, in T1 t1, in T2 t2, in T3 t3, in T4 t4, in T5 t5);

    public delegate void VRIIVI<T0, T1, T2, T3, T4, T5>(T0 t0, ref T1 t1, in T2 t2, in T3 t3, T4 t4, in T5 t5);

    public delegate void VVRRII<T0, T1, T2, T3, T4, T5>(T0 t0, T1 t1, ref T2 t2, ref T3 t3, in T4 t4, in T5 t5);

    public delegate void VVRRRI<T0, T1, T2, T3, T4, T5>(T0 t0, T1 t1, ref T2 t2, ref T3 t3, ref T4 t4, in T5 t5);

    public delegate void VVRIIVI<T0, T1, T2, T3, T4, T5, T6>(T0 t0, T1 t1, ref T2 t2, in T3 t3, in T4 t4, T5 t5, in T6 t6);

    public delegate void VVRRRII<T0, T1, T2, T3, T4, T5, T6>(T0 t0, T1 t1, ref T2 t2, ref T3 t3, ref T4 t4, in T5 t5, in T6 t6);

    public delegate void VVIIIIII<T0, T1, T2, T3, T4, T5, T6, T7>(T0 t0, T1 t1, in T2 t2, in T3 t3, in T4 t4, in T5 t5, in T6 t6, in T7 t7);

    public delegate void VVRRRIII<T0, T1, T2, T3, T4, T5, T6, T7>(T0 t0, T1 t1, ref T2 t2, ref T3 t3, ref T4 t4, in T5 t5, in T6 t6, in T7 t7);

    public delegate void VVIIIIIII<T0, T1, T2, T3, T4, T5, T6, T7, T8>(T0 t0, T1 t1, in T2 t2, in T3 t3, in T4 t4, in T5 t5, in T6 t6, in T7 t7, in T8 t8);

    public delegate void VIIIIIIIIIII<T0, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11>(T0 t0, in T1 t1, in T2 t2, in T3 t3, in T4 t4, in T5 t5, in T6 t6, in T7 t7, in T8 t8, in T9 t9, in T10 t10, in T11 t11);
}

namespace Unity.Entities
{
    public ref partial struct ForEachLambdaJobDescription
    {
        /// <summary>
        /// In Unity, the Entities.ForEach chain is turned into a job before the program runs, and
        /// the query is built from these type arguments there. This stub instead adds each type to
        /// m_Data.All right away, as a read-only ComponentType, and returns the same description.
        /// The WithNone and WithAny overloads below do the same with their own lists.
        /// </summary>
        public ForEachLambdaJobDescription WithAll<T0>()
        {
            m_Data.All.Add(ComponentType.ReadOnly<T0>());
            return this;
        }

        public ForEachLambdaJobDescription WithAll<T0, T1>()
        {
            m_Data.All.Add(ComponentType.ReadOnly<T0>());
            m_Data.All.Add(ComponentType.ReadOnly<T1>());
            return this;
        }

        public ForEachLambdaJobDescription WithAll<T0, T1, T2>()
        {
            m_Data.All.Add(ComponentType.ReadOnly<T0>());
            m_Data.All.Add(ComponentType.ReadOnly<T1>());
            m_Data.All.Add(ComponentType.ReadOnly<T2>());
            return this;
        }

        public ForEachLambdaJobDescription WithAll<T0, T1, T2, T3>()
        {
            m_Data.All.Add(ComponentType.ReadOnly<T0>());
            m_Data.All.Add(ComponentType.ReadOnly<T1>());
            m_Data.All.Add(ComponentType.ReadOnly<T2>());
            m_Data.All.Add(ComponentType.ReadOnly<T3>());
            return this;
        }

        public ForEachLambdaJobDescription WithAll<T0, T1, T2, T3, T4>()
        {
            m_Data.All.Add(ComponentType.ReadOnly<T0>());
            m_Data.All.Add(ComponentType.ReadOnly<T1>());
            m_Data.All.Add(ComponentType.ReadOnly<T2>());
            m_Data.All.Add(ComponentType.ReadOnly<T3>());
            m_Data.All.Add(ComponentType.ReadOnly<T4>());
            return this;
        }

        public ForEachLambdaJobDescription WithAll<T0, T1, T2, T3, T4, T5, T6>()
        {
            m_Data.All.Add(ComponentType.ReadOnly<T0>());
            m_Data.All.Add(ComponentType.ReadOnly<T1>());
            m_Data.All.Add(ComponentType.ReadOnly<T2>());
            m_Data.All.Add(ComponentType.ReadOnly<T3>());
            m_Data.All.Add(ComponentType.ReadOnly<T4>());
            m_Data.All.Add(ComponentType.ReadOnly<T5>());
            m_Data.All.Add(ComponentType.ReadOnly<T6>());
            return this;
        }

        public ForEachLambdaJobDescription WithAll<T0, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16, T17, T18, T19>()
        {
            m_Data.All.Add(ComponentType.ReadOnly<T0>());
            m_Data.All.Add(ComponentType.ReadOnly<T1>());
            m_Data.All.Add(ComponentType.ReadOnly<T2>());
            m_Data.All.Add(ComponentType.ReadOnly<T3>());
            m_Data.All.Add(ComponentType.ReadOnly<T4>());
            m_Data.All.Add(ComponentType.ReadOnly<T5>());
            m_Data.All.Add(ComponentType.ReadOnly<T6>());
            m_Data.All.Add(ComponentType.ReadOnly<T7>());
            m_Data.All.Add(ComponentType.ReadOnly<T8>());
            m_Data.All.Add(ComponentType.ReadOnly<T9>());
            m_Data.All.Add(ComponentType.ReadOnly<T10>());
            m_Data.All.Add(ComponentType.ReadOnly<T11>());
            m_Data.All.Add(ComponentType.ReadOnly<T12>());
            m_Data.All.Add(ComponentType.ReadOnly<T13>());
            m_Data.All.Add(ComponentType.ReadOnly<T14>());
            m_Data.All.Add(ComponentType.ReadOnly<T15>());
            m_Data.All.Add(ComponentType.ReadOnly<T16>());
            m_Data.All.Add(ComponentType.ReadOnly<T17>());
            m_Data.All.Add(ComponentType.ReadOnly<T18>());
            m_Data.All.Add(ComponentType.ReadOnly<T19>());
            return this;
        }

        public ForEachLambdaJobDescription WithAll<T0, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16, T17, T18, T19, T20, T21>()
        {
            m_Data.All.Add(ComponentType.ReadOnly<T0>());
            m_Data.All.Add(ComponentType.ReadOnly<T1>());
            m_Data.All.Add(ComponentType.ReadOnly<T2>());
            m_Data.All.Add(ComponentType.ReadOnly<T3>());
            m_Data.All.Add(ComponentType.ReadOnly<T4>());
            m_Data.All.Add(ComponentType.ReadOnly<T5>());
            m_Data.All.Add(ComponentType.ReadOnly<T6>());
            m_Data.All.Add(ComponentType.ReadOnly<T7>());
            m_Data.All.Add(ComponentType.ReadOnly<T8>());
            m_Data.All.Add(ComponentType.ReadOnly<T9>());
            m_Data.All.Add(ComponentType.ReadOnly<T10>());
            m_Data.All.Add(ComponentType.ReadOnly<T11>());
            m_Data.All.Add(ComponentType.ReadOnly<T12>());
            m_Data.All.Add(ComponentType.ReadOnly<T13>());
            m_Data.All.Add(ComponentType.ReadOnly<T14>());
            m_Data.All.Add(ComponentType.ReadOnly<T15>());
            m_Data.All.Add(ComponentType.ReadOnly<T16>());
            m_Data.All.Add(ComponentType.ReadOnly<T17>());
            m_Data.All.Add(ComponentType.ReadOnly<T18>());
            m_Data.All.Add(ComponentType.ReadOnly<T19>());
            m_Data.All.Add(ComponentType.ReadOnly<T20>());
            m_Data.All.Add(ComponentType.ReadOnly<T21>());
            return this;
        }

        public ForEachLambdaJobDescription WithNone<T0>()
        {
            m_Data.None.Add(ComponentType.ReadOnly<T0>());
            return this;
        }

        public ForEachLambdaJobDescription WithNone<T0, T1>()
        {
            m_Data.None.Add(ComponentType.ReadOnly<T0>());
            m_Data.None.Add(ComponentType.ReadOnly<T1>());
            return this;
        }

        public ForEachLambdaJobDescription WithNone<T0, T1, T2>()
        {
            m_Data.None.Add(ComponentType.ReadOnly<T0>());
            m_Data.None.Add(ComponentType.ReadOnly<T1>());
            m_Data.None.Add(ComponentType.ReadOnly<T2>());
            return this;
        }

        public ForEachLambdaJobDescription WithNone<T0, T1, T2, T3>()
        {
            m_Data.None.Add(ComponentType.ReadOnly<T0>());
            m_Data.None.Add(ComponentType.ReadOnly<T1>());
            m_Data.None.Add(ComponentType.ReadOnly<T2>());
            m_Data.None.Add(ComponentType.ReadOnly<T3>());
            return this;
        }

        public ForEachLambdaJobDescription WithNone<T0, T1, T2, T3, T4>()
        {
            m_Data.None.Add(ComponentType.ReadOnly<T0>());
            m_Data.None.Add(ComponentType.ReadOnly<T1>());
            m_Data.None.Add(ComponentType.ReadOnly<T2>());
            m_Data.None.Add(ComponentType.ReadOnly<T3>());
            m_Data.None.Add(ComponentType.ReadOnly<T4>());
            return this;
        }

        public ForEachLambdaJobDescription WithNone<T0, T1, T2, T3, T4, T5>()
        {
            m_Data.None.Add(ComponentType.ReadOnly<T0>());
            m_Data.None.Add(ComponentType.ReadOnly<T1>());
            m_Data.None.Add(ComponentType.ReadOnly<T2>());
            m_Data.None.Add(ComponentType.ReadOnly<T3>());
            m_Data.None.Add(ComponentType.ReadOnly<T4>());
            m_Data.None.Add(ComponentType.ReadOnly<T5>());
            return this;
        }

        public ForEachLambdaJobDescription WithNone<T0, T1, T2, T3, T4, T5, T6>()
        {
            m_Data.None.Add(ComponentType.ReadOnly<T0>());
            m_Data.None.Add(ComponentType.ReadOnly<T1>());
            m_Data.None.Add(ComponentType.ReadOnly<T2>());
            m_Data.None.Add(ComponentType.ReadOnly<T3>());
            m_Data.None.Add(ComponentType.ReadOnly<T4>());
            m_Data.None.Add(ComponentType.ReadOnly<T5>());
            m_Data.None.Add(ComponentType.ReadOnly<T6>());
            return this;
        }

        public ForEachLambdaJobDescription WithNone<T0, T1, T2, T3, T4, T5, T6, T7>()
        {
            m_Data.None.Add(ComponentType.ReadOnly<T0>());
            m_Data.None.Add(ComponentType.ReadOnly<T1>());
            m_Data.None.Add(ComponentType.ReadOnly<T2>());
            m_Data.None.Add(ComponentType.ReadOnly<T3>());
            m_Data.None.Add(ComponentType.ReadOnly<T4>());
            m_Data.None.Add(ComponentType.ReadOnly<T5>());
            m_Data.None.Add(ComponentType.ReadOnly<T6>());
            m_Data.None.Add(ComponentType.ReadOnly<T7>());
            return this;
        }

        public ForEachLambdaJobDescription WithAny<T0>()
        {
            m_Data.Any.Add(ComponentType.ReadOnly<T0>());
            return this;
        }

        public ForEachLambdaJobDescription WithAny<T0, T1>()
        {
            m_Data.Any.Add(ComponentType.ReadOnly<T0>());
            m_Data.Any.Add(ComponentType.ReadOnly<T1>());
            return this;
        }

        public ForEachLambdaJobDescription WithAny<T0, T1, T2>()
        {
            m_Data.Any.Add(ComponentType.ReadOnly<T0>());
            m_Data.Any.Add(ComponentType.ReadOnly<T1>());
            m_Data.Any.Add(ComponentType.ReadOnly<T2>());
            return this;
        }

        public ForEachLambdaJobDescription WithAny<T0, T1, T2, T3>()
        {
            m_Data.Any.Add(ComponentType.ReadOnly<T0>());
            m_Data.Any.Add(ComponentType.ReadOnly<T1>());
            m_Data.Any.Add(ComponentType.ReadOnly<T2>());
            m_Data.Any.Add(ComponentType.ReadOnly<T3>());
            return this;
        }

        public ForEachLambdaJobDescription WithAny<T0, T1, T2, T3, T4>()
        {
            m_Data.Any.Add(ComponentType.ReadOnly<T0>());
            m_Data.Any.Add(ComponentType.ReadOnly<T1>());
            m_Data.Any.Add(ComponentType.ReadOnly<T2>());
            m_Data.Any.Add(ComponentType.ReadOnly<T3>());
            m_Data.Any.Add(ComponentType.ReadOnly<T4>());
            return this;
        }

        public ForEachLambdaJobDescription WithAny<T0, T1, T2, T3, T4, T5, T6>()
        {
            m_Data.Any.Add(ComponentType.ReadOnly<T0>());
            m_Data.Any.Add(ComponentType.ReadOnly<T1>());
            m_Data.Any.Add(ComponentType.ReadOnly<T2>());
            m_Data.Any.Add(ComponentType.ReadOnly<T3>());
            m_Data.Any.Add(ComponentType.ReadOnly<T4>());
            m_Data.Any.Add(ComponentType.ReadOnly<T5>());
            m_Data.Any.Add(ComponentType.ReadOnly<T6>());
            return this;
        }

        /// <summary>
        /// Unity's ForEach method never runs the lambda itself. This stub stores the lambda, the
        /// parameter-kind string and the type list through SetLambda. It also stores a closure over
        /// LambdaRunners.Run, and that closure does the iteration whenever it is invoked.
        /// </summary>
        public ForEachLambdaJobDescription ForEach<T0>(I<T0> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "I", new[] { typeof(T0) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0>(R<T0> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "R", new[] { typeof(T0) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0>(V<T0> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "V", new[] { typeof(T0) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1>(II<T0, T1> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "II", new[] { typeof(T0), typeof(T1) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1>(RI<T0, T1> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "RI", new[] { typeof(T0), typeof(T1) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1>(RR<T0, T1> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "RR", new[] { typeof(T0), typeof(T1) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1>(VI<T0, T1> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VI", new[] { typeof(T0), typeof(T1) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1>(VR<T0, T1> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VR", new[] { typeof(T0), typeof(T1) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1>(VV<T0, T1> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VV", new[] { typeof(T0), typeof(T1) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(III<T0, T1, T2> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "III", new[] { typeof(T0), typeof(T1), typeof(T2) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(RII<T0, T1, T2> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "RII", new[] { typeof(T0), typeof(T1), typeof(T2) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(VII<T0, T1, T2> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VII", new[] { typeof(T0), typeof(T1), typeof(T2) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(VRI<T0, T1, T2> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VRI", new[] { typeof(T0), typeof(T1), typeof(T2) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(VRR<T0, T1, T2> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VRR", new[] { typeof(T0), typeof(T1), typeof(T2) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(VVI<T0, T1, T2> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VVI", new[] { typeof(T0), typeof(T1), typeof(T2) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(VVR<T0, T1, T2> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VVR", new[] { typeof(T0), typeof(T1), typeof(T2) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(VVV<T0, T1, T2> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VVV", new[] { typeof(T0), typeof(T1), typeof(T2) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(VIII<T0, T1, T2, T3> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VIII", new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(VRII<T0, T1, T2, T3> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VRII", new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(VRRR<T0, T1, T2, T3> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VRRR", new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(VVII<T0, T1, T2, T3> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VVII", new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(VVRI<T0, T1, T2, T3> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VVRI", new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(VVRR<T0, T1, T2, T3> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VVRR", new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4>(IIIII<T0, T1, T2, T3, T4> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "IIIII", new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3), typeof(T4) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4>(VIIII<T0, T1, T2, T3, T4> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VIIII", new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3), typeof(T4) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4>(VRRRI<T0, T1, T2, T3, T4> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VRRRI", new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3), typeof(T4) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4>(VVIII<T0, T1, T2, T3, T4> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VVIII", new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3), typeof(T4) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4>(VVRRR<T0, T1, T2, T3, T4> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VVRRR", new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3), typeof(T4) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4>(VVVII<T0, T1, T2, T3, T4> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VVVII", new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3), typeof(T4) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4, T5>(VIIIII<T0, T1, T2, T3, T4, T5> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VIIIII", new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4, T5>(VRIIVI<T0, T1, T2, T3, T4, T5> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VRIIVI", new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4, T5>(VVRRII<T0, T1, T2, T3, T4, T5> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VVRRII", new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4, T5>(VVRRRI<T0, T1, T2, T3, T4, T5> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VVRRRI", new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4, T5, T6>(VVRIIVI<T0, T1, T2, T3, T4, T5, T6> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VVRIIVI", new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4, T5, T6>(VVRRRII<T0, T1, T2, T3, T4, T5, T6> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VVRRRII", new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4, T5, T6, T7>(VVIIIIII<T0, T1, T2, T3, T4, T5, T6, T7> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VVIIIIII", new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6), typeof(T7) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4, T5, T6, T7>(VVRRRIII<T0, T1, T2, T3, T4, T5, T6, T7> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VVRRRIII", new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6), typeof(T7) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4, T5, T6, T7, T8>(VVIIIIIII<T0, T1, T2, T3, T4, T5, T6, T7, T8> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VVIIIIIII", new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6), typeof(T7), typeof(T8) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11>(VIIIIIIIIIII<T0, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11> codeToRun)
        {
            var data = m_Data;
            data.SetLambda(codeToRun, "VIIIIIIIIIII", new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6), typeof(T7), typeof(T8), typeof(T9), typeof(T10), typeof(T11) }, () => LambdaRunners.Run(data, codeToRun));
            return this;
        }
    }

    internal static class LambdaRunners
    {
        /// <summary>
        /// In Unity, ScheduleParallel can spread chunks over worker threads. This runner instead
        /// visits every batch in one sequential loop. It skips any batch whose BeginBatch count is
        /// zero, and for such a batch it never calls EndBatch.
        /// </summary>
        public static void Run<T0>(LambdaJobData data, I<T0> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(in a0.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0>(LambdaJobData data, R<T0> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(ref a0.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0>(LambdaJobData data, V<T0> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1>(LambdaJobData data, II<T0, T1> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(in a0.Ref(i), in a1.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1>(LambdaJobData data, RI<T0, T1> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(ref a0.Ref(i), in a1.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1>(LambdaJobData data, RR<T0, T1> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(ref a0.Ref(i), ref a1.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1>(LambdaJobData data, VI<T0, T1> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), in a1.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1>(LambdaJobData data, VR<T0, T1> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), ref a1.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1>(LambdaJobData data, VV<T0, T1> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), a1.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2>(LambdaJobData data, III<T0, T1, T2> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(in a0.Ref(i), in a1.Ref(i), in a2.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2>(LambdaJobData data, RII<T0, T1, T2> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(ref a0.Ref(i), in a1.Ref(i), in a2.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2>(LambdaJobData data, VII<T0, T1, T2> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), in a1.Ref(i), in a2.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2>(LambdaJobData data, VRI<T0, T1, T2> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), ref a1.Ref(i), in a2.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2>(LambdaJobData data, VRR<T0, T1, T2> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), ref a1.Ref(i), ref a2.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2>(LambdaJobData data, VVI<T0, T1, T2> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), a1.Ref(i), in a2.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2>(LambdaJobData data, VVR<T0, T1, T2> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), a1.Ref(i), ref a2.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2>(LambdaJobData data, VVV<T0, T1, T2> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), a1.Ref(i), a2.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2, T3>(LambdaJobData data, VIII<T0, T1, T2, T3> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            var a3 = (ParamAccessor<T3>)data.Accessors[3];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), in a1.Ref(i), in a2.Ref(i), in a3.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2, T3>(LambdaJobData data, VRII<T0, T1, T2, T3> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            var a3 = (ParamAccessor<T3>)data.Accessors[3];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), ref a1.Ref(i), in a2.Ref(i), in a3.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2, T3>(LambdaJobData data, VRRR<T0, T1, T2, T3> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            var a3 = (ParamAccessor<T3>)data.Accessors[3];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), ref a1.Ref(i), ref a2.Ref(i), ref a3.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2, T3>(LambdaJobData data, VVII<T0, T1, T2, T3> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            var a3 = (ParamAccessor<T3>)data.Accessors[3];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), a1.Ref(i), in a2.Ref(i), in a3.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2, T3>(LambdaJobData data, VVRI<T0, T1, T2, T3> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            var a3 = (ParamAccessor<T3>)data.Accessors[3];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), a1.Ref(i), ref a2.Ref(i), in a3.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2, T3>(LambdaJobData data, VVRR<T0, T1, T2, T3> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            var a3 = (ParamAccessor<T3>)data.Accessors[3];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), a1.Ref(i), ref a2.Ref(i), ref a3.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2, T3, T4>(LambdaJobData data, IIIII<T0, T1, T2, T3, T4> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            var a3 = (ParamAccessor<T3>)data.Accessors[3];
            var a4 = (ParamAccessor<T4>)data.Accessors[4];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(in a0.Ref(i), in a1.Ref(i), in a2.Ref(i), in a3.Ref(i), in a4.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2, T3, T4>(LambdaJobData data, VIIII<T0, T1, T2, T3, T4> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            var a3 = (ParamAccessor<T3>)data.Accessors[3];
            var a4 = (ParamAccessor<T4>)data.Accessors[4];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), in a1.Ref(i), in a2.Ref(i), in a3.Ref(i), in a4.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2, T3, T4>(LambdaJobData data, VRRRI<T0, T1, T2, T3, T4> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            var a3 = (ParamAccessor<T3>)data.Accessors[3];
            var a4 = (ParamAccessor<T4>)data.Accessors[4];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), ref a1.Ref(i), ref a2.Ref(i), ref a3.Ref(i), in a4.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2, T3, T4>(LambdaJobData data, VVIII<T0, T1, T2, T3, T4> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            var a3 = (ParamAccessor<T3>)data.Accessors[3];
            var a4 = (ParamAccessor<T4>)data.Accessors[4];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), a1.Ref(i), in a2.Ref(i), in a3.Ref(i), in a4.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2, T3, T4>(LambdaJobData data, VVRRR<T0, T1, T2, T3, T4> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            var a3 = (ParamAccessor<T3>)data.Accessors[3];
            var a4 = (ParamAccessor<T4>)data.Accessors[4];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), a1.Ref(i), ref a2.Ref(i), ref a3.Ref(i), ref a4.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2, T3, T4>(LambdaJobData data, VVVII<T0, T1, T2, T3, T4> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            var a3 = (ParamAccessor<T3>)data.Accessors[3];
            var a4 = (ParamAccessor<T4>)data.Accessors[4];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), a1.Ref(i), a2.Ref(i), in a3.Ref(i), in a4.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2, T3, T4, T5>(LambdaJobData data, VIIIII<T0, T1, T2, T3, T4, T5> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            var a3 = (ParamAccessor<T3>)data.Accessors[3];
            var a4 = (ParamAccessor<T4>)data.Accessors[4];
            var a5 = (ParamAccessor<T5>)data.Accessors[5];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), in a1.Ref(i), in a2.Ref(i), in a3.Ref(i), in a4.Ref(i), in a5.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2, T3, T4, T5>(LambdaJobData data, VRIIVI<T0, T1, T2, T3, T4, T5> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            var a3 = (ParamAccessor<T3>)data.Accessors[3];
            var a4 = (ParamAccessor<T4>)data.Accessors[4];
            var a5 = (ParamAccessor<T5>)data.Accessors[5];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), ref a1.Ref(i), in a2.Ref(i), in a3.Ref(i), a4.Ref(i), in a5.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2, T3, T4, T5>(LambdaJobData data, VVRRII<T0, T1, T2, T3, T4, T5> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            var a3 = (ParamAccessor<T3>)data.Accessors[3];
            var a4 = (ParamAccessor<T4>)data.Accessors[4];
            var a5 = (ParamAccessor<T5>)data.Accessors[5];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), a1.Ref(i), ref a2.Ref(i), ref a3.Ref(i), in a4.Ref(i), in a5.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2, T3, T4, T5>(LambdaJobData data, VVRRRI<T0, T1, T2, T3, T4, T5> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            var a3 = (ParamAccessor<T3>)data.Accessors[3];
            var a4 = (ParamAccessor<T4>)data.Accessors[4];
            var a5 = (ParamAccessor<T5>)data.Accessors[5];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), a1.Ref(i), ref a2.Ref(i), ref a3.Ref(i), ref a4.Ref(i), in a5.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2, T3, T4, T5, T6>(LambdaJobData data, VVRIIVI<T0, T1, T2, T3, T4, T5, T6> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            var a3 = (ParamAccessor<T3>)data.Accessors[3];
            var a4 = (ParamAccessor<T4>)data.Accessors[4];
            var a5 = (ParamAccessor<T5>)data.Accessors[5];
            var a6 = (ParamAccessor<T6>)data.Accessors[6];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), a1.Ref(i), ref a2.Ref(i), in a3.Ref(i), in a4.Ref(i), a5.Ref(i), in a6.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2, T3, T4, T5, T6>(LambdaJobData data, VVRRRII<T0, T1, T2, T3, T4, T5, T6> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            var a3 = (ParamAccessor<T3>)data.Accessors[3];
            var a4 = (ParamAccessor<T4>)data.Accessors[4];
            var a5 = (ParamAccessor<T5>)data.Accessors[5];
            var a6 = (ParamAccessor<T6>)data.Accessors[6];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), a1.Ref(i), ref a2.Ref(i), ref a3.Ref(i), ref a4.Ref(i), in a5.Ref(i), in a6.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2, T3, T4, T5, T6, T7>(LambdaJobData data, VVIIIIII<T0, T1, T2, T3, T4, T5, T6, T7> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            var a3 = (ParamAccessor<T3>)data.Accessors[3];
            var a4 = (ParamAccessor<T4>)data.Accessors[4];
            var a5 = (ParamAccessor<T5>)data.Accessors[5];
            var a6 = (ParamAccessor<T6>)data.Accessors[6];
            var a7 = (ParamAccessor<T7>)data.Accessors[7];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), a1.Ref(i), in a2.Ref(i), in a3.Ref(i), in a4.Ref(i), in a5.Ref(i), in a6.Ref(i), in a7.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2, T3, T4, T5, T6, T7>(LambdaJobData data, VVRRRIII<T0, T1, T2, T3, T4, T5, T6, T7> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            var a3 = (ParamAccessor<T3>)data.Accessors[3];
            var a4 = (ParamAccessor<T4>)data.Accessors[4];
            var a5 = (ParamAccessor<T5>)data.Accessors[5];
            var a6 = (ParamAccessor<T6>)data.Accessors[6];
            var a7 = (ParamAccessor<T7>)data.Accessors[7];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), a1.Ref(i), ref a2.Ref(i), ref a3.Ref(i), ref a4.Ref(i), in a5.Ref(i), in a6.Ref(i), in a7.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2, T3, T4, T5, T6, T7, T8>(LambdaJobData data, VVIIIIIII<T0, T1, T2, T3, T4, T5, T6, T7, T8> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            var a3 = (ParamAccessor<T3>)data.Accessors[3];
            var a4 = (ParamAccessor<T4>)data.Accessors[4];
            var a5 = (ParamAccessor<T5>)data.Accessors[5];
            var a6 = (ParamAccessor<T6>)data.Accessors[6];
            var a7 = (ParamAccessor<T7>)data.Accessors[7];
            var a8 = (ParamAccessor<T8>)data.Accessors[8];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), a1.Ref(i), in a2.Ref(i), in a3.Ref(i), in a4.Ref(i), in a5.Ref(i), in a6.Ref(i), in a7.Ref(i), in a8.Ref(i));
                data.EndBatch(batch);
            }
        }

        public static void Run<T0, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11>(LambdaJobData data, VIIIIIIIIIII<T0, T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11> codeToRun)
        {
            var a0 = (ParamAccessor<T0>)data.Accessors[0];
            var a1 = (ParamAccessor<T1>)data.Accessors[1];
            var a2 = (ParamAccessor<T2>)data.Accessors[2];
            var a3 = (ParamAccessor<T3>)data.Accessors[3];
            var a4 = (ParamAccessor<T4>)data.Accessors[4];
            var a5 = (ParamAccessor<T5>)data.Accessors[5];
            var a6 = (ParamAccessor<T6>)data.Accessors[6];
            var a7 = (ParamAccessor<T7>)data.Accessors[7];
            var a8 = (ParamAccessor<T8>)data.Accessors[8];
            var a9 = (ParamAccessor<T9>)data.Accessors[9];
            var a10 = (ParamAccessor<T10>)data.Accessors[10];
            var a11 = (ParamAccessor<T11>)data.Accessors[11];
            for (var batch = 0; batch < data.BatchCount; batch++)
            {
                var count = data.BeginBatch(batch);
                if (count == 0)
                    continue;
                for (var i = 0; i < count; i++)
                    codeToRun(a0.Ref(i), in a1.Ref(i), in a2.Ref(i), in a3.Ref(i), in a4.Ref(i), in a5.Ref(i), in a6.Ref(i), in a7.Ref(i), in a8.Ref(i), in a9.Ref(i), in a10.Ref(i), in a11.Ref(i));
                data.EndBatch(batch);
            }
        }
    }
}
