using System;
using System.Collections;
using System.Collections.Generic;
using DRAVETIA.Core;
using UnityEngine;

namespace DRAVETIA
{
    /// <summary>
    /// Runs each subscribed method at once, then again every refToSchedulesSeconds.Value seconds,
    /// as a coroutine on CytaTo. A disposed ScheduleMethod stops; Dispose stops them all.
    /// </summary>
    internal class Scheduler : IDisposable
    {
        private readonly List<ScheduleMethod> schedules = new List<ScheduleMethod>();

        internal void SubscribeMethodToScheduler(ScheduleMethod schedule)
        {
            schedules.Add(schedule);
            CytaTo.Instance.StartCoroutine(Run(schedule));
        }

        private IEnumerator Run(ScheduleMethod schedule)
        {
            while (schedule.method != null)
            {
                schedule.method();
                // Read again before each wait, so remote settings can change the interval.
                float interval = schedule.refToSchedulesSeconds == null ? 0f : schedule.refToSchedulesSeconds.Value;
                float waited = 0f;
                do
                {
                    yield return null;
                    waited += Time.deltaTime;
                } while (schedule.method != null && waited < interval);
            }
        }

        public void Dispose()
        {
            foreach (ScheduleMethod schedule in schedules)
            {
                schedule.Dispose();
            }
            schedules.Clear();
        }
    }
}
