/*
 * Keeps a rolling history of vehicle readings and derives a weighted average from it. AddData
 * pushes each new reading onto the front of Previous, shifts older entries back and drops the last
 * one. CalcCDAverage then folds the leading part of that history into Average, weighting newer
 * samples more heavily. GetInstance hands out one shared instance, so every caller sees the same
 * history, and Initialize zeroes Latest, Average and every history slot.
 */
namespace ES4HV
{
    public class CarData
    {
        [System.Serializable]
        public struct Data
        {
            public int Speed;
            public int Rpm;
            public int VRpm;
            public int Load;
            public int Throttle;
            public int Coolant;
            public int Battery;
            public int ThrottleBase;            /*  v1.9.6  */
            public int ThrottleRate;

            public void Initialize()
            {
                Speed = 0;
                Rpm = 0;
                VRpm = 0;
                Load = 0;
                Throttle = 0;
                Coolant = 0;
                Battery = 0;
                ThrottleBase = 0;
                ThrottleRate = 0;
            }

            /// <summary>
            /// Returns false at the first field that differs and true only when all nine fields
            /// match.
            /// </summary>
            public bool Equals(Data data)
            {
                if (this.Speed != data.Speed) return (false);
                if (this.Rpm != data.Rpm) return (false);
                if (this.VRpm != data.VRpm) return (false);
                if (this.Load != data.Load) return (false);
                if (this.Throttle != data.Throttle) return (false);
                if (this.Coolant != data.Coolant) return (false);
                if (this.Battery != data.Battery) return (false);
                if (this.ThrottleBase != data.ThrottleBase) return (false);
                if (this.ThrottleRate != data.ThrottleRate) return (false);

                return (true);
            }
        }

        public Data Latest;                     /* 最新データ */
        /// <summary>
        /// Always 20 slots, of which CalcCDAverage reads only the first Count.
        /// </summary>
        public Data[] Previous = new Data[20];     /* 過去データ格納場所ポインタ 0:最新、19：2000ms前 */
        public Data Average;                    /* 現在速度のAverage */

    //-----------------------------------
        private static CarData _singletonInstance = null;
        /// <summary>
        /// The instance is created on first access, and the private constructor makes this the only
        /// way to obtain one.
        /// </summary>
        public static CarData GetInstance { get
            {
                if (_singletonInstance == null)
                    _singletonInstance = new CarData();
                return _singletonInstance;
            }
        }
        private CarData()
        {
            Initialize();
        }

        /* 初期化 */
        public void Initialize()
        {
            int i;

            Latest.Initialize();
            Average.Initialize();

            for (i = 0; i < Previous.Length; ++i)
                Previous[i].Initialize();
        }

        public void AddData(Data newData)
        {
            // Walks from the end downward so each slot is overwritten only after its value has
            // moved back one place. The value that was in the last slot is discarded.
            for (int i = (this.Previous.Length - 1); i > 0; i--)
                this.Previous[i] = this.Previous[i - 1];
            this.Previous[0] = newData;
        }

        // Previous[]よりAverageを計算する
        public void CalcCDAverage(int loopInterval)
        {
            int i, weight;
            int total;

            Average.Initialize();
            total = 0;
            // Integer division at both steps: loopInterval 100 gives 20/1 = 20 samples, 200 gives
            // 10, and 300 gives 20/3 = 6. loopInterval has to be between 100 and 2000 so that
            // loopInterval/100 and total are both non-zero.
            int Count = ((this.Previous.Length) / (loopInterval / 100));     /* 平均対象数 */
            for (i = 0; i < Count; ++i)
            {
                // Linear decay: the newest sample gets weight Count and the oldest averaged one
                // gets weight 1. With Count 10 the weights run from 10 down to 1, and total ends
                // at 55.
                weight = Count - i;
                total += weight;
                this.Average.Speed += (Previous[i].Speed * weight);       /* 減衰平均 */
                this.Average.Rpm += (Previous[i].Rpm * weight);
                this.Average.VRpm += (Previous[i].VRpm * weight);
                this.Average.Load += (Previous[i].Load * weight);
                this.Average.Throttle += (Previous[i].Throttle * weight);
                this.Average.Coolant += (Previous[i].Coolant * weight);
                this.Average.Battery += (Previous[i].Battery * weight);
                this.Average.ThrottleBase += (Previous[i].ThrottleBase * weight);      /* v1.9.6    */
                this.Average.ThrottleRate += (Previous[i].ThrottleRate * weight);
            }
            // Integer division truncates, so a weighted Speed sum of 3299 over a total of 55 gives
            // 59.
            this.Average.Speed = this.Average.Speed / total;
            this.Average.Rpm = this.Average.Rpm / total;
            this.Average.VRpm = this.Average.VRpm / total;
            this.Average.Load = this.Average.Load / total;
            this.Average.Throttle = this.Average.Throttle / total;
            this.Average.Coolant = this.Average.Coolant / total;
            this.Average.Battery = this.Average.Battery / total;
            this.Average.ThrottleBase = this.Average.ThrottleBase / total;
            this.Average.ThrottleRate = this.Average.ThrottleRate / total;
        }

    }
}
