// Stand-in for X-Rite's TopazManaged SDK (the MA3 multi-angle instrument), which no registry serves:
// it simulates the instrument on the sample that COLORIMETER_SAMPLE names
// (stubs/ColorimeterSample.cs), the same reading at each angle. Answers are bradelio.Models.Answer.
using System;
using System.Collections.Generic;
using System.Linq;
using bradelio.Models;

namespace Xrite.Device_ManagedCpp.TopazManaged
{
    public class Job
    {
        public string identifier;
        public string name;
        /// <summary>Bit 2: measured.</summary>
        public int status;
    }

    public class Time
    {
        public uint year, month, day, hour, minute, second;
    }

    public class Sample
    {
        public Time timeStamp;
        public float temperature;
        /// <summary>Per angle: L*, a*, b*, C*, h.</summary>
        public float[][] LabCh;
        /// <summary>Per angle: 400 to 700 nm every 10 nm, 0 to 1.</summary>
        public float[][] spectralValues;
    }

    public class ProfileData
    {
    }

    public class Topaz
    {
        private static readonly string[] Angles = { "45as15", "45as45", "45as110" };

        private readonly Dictionary<string, Job> jobs = new Dictionary<string, Job>();
        private readonly Dictionary<string, Sample> results = new Dictionary<string, Sample>();
        private bool connected;
        private Job measuring;

        private static uint Reply(Answer answer)
        {
            return (uint)answer;
        }

        public uint connect()
        {
            connected = ColorimeterSample.Attached();
            return Reply(connected ? Answer.OK : Answer.NotConnected);
        }

        public uint disconnect()
        {
            connected = false;
            return Reply(Answer.OK);
        }

        public uint getDeviceInformation(ref string serial, ref string whiteTile, ref string calibration,
            ref string version, ref string[] angles)
        {
            if (!connected) return Reply(Answer.NotConnected);
            serial = "SIM00001";
            whiteTile = "WT00001";
            calibration = DateTime.Today.ToString("yyyy-MM-dd");
            version = "MA3";
            angles = (string[])Angles.Clone();
            return Reply(Answer.OK);
        }

        public uint getFirmwareInformation(ref string version)
        {
            if (!connected) return Reply(Answer.NotConnected);
            version = "1.0.0";
            return Reply(Answer.OK);
        }

        public uint AddJob(string identifier, string name, int type)
        {
            if (!connected) return Reply(Answer.NotConnected);
            if (jobs.ContainsKey(identifier)) return Reply(Answer.JOB_ALREADY_DEFINED);
            jobs[identifier] = new Job { identifier = identifier, name = name };
            return Reply(Answer.OK);
        }

        public uint DeleteJob(string identifier)
        {
            if (!connected) return Reply(Answer.NotConnected);
            results.Remove(identifier);
            return Reply(jobs.Remove(identifier) ? Answer.OK : Answer.JOB_NOT_FOUND);
        }

        public uint GetJobList(ref Job[] list)
        {
            if (!connected) return Reply(Answer.NotConnected);
            list = jobs.Values.ToArray();
            return Reply(Answer.OK);
        }

        /// <summary>The job waits in measure mode until the instrument can read the sample.</summary>
        public uint startMeasureMode(string identifier)
        {
            if (!connected) return Reply(Answer.NotConnected);
            if (!jobs.TryGetValue(identifier, out measuring)) return Reply(Answer.JOB_NOT_FOUND);
            TryMeasure();
            return Reply(Answer.OK);
        }

        public uint isInMeasureMode(ref bool inMeasureMode)
        {
            if (!connected) return Reply(Answer.NotConnected);
            TryMeasure();
            inMeasureMode = measuring != null;
            return Reply(Answer.OK);
        }

        /// <summary>Takes one reading at each angle for the job in measure mode, which then leaves it.</summary>
        private void TryMeasure()
        {
            double[] sci, sce;
            if (measuring == null || !ColorimeterSample.TryRead(out sci, out sce)) return;
            double[] c = ColorimeterSample.Colorimetry(sci);
            float[] labCh =
            {
                (float)c[3], (float)c[4], (float)c[5], (float)Math.Sqrt(c[4] * c[4] + c[5] * c[5]),
                (float)((Math.Atan2(c[5], c[4]) * 180 / Math.PI + 360) % 360),
            };
            float[] spectral = ColorimeterSample.Range(sci, 400, 700).Select(v => (float)v).ToArray();
            DateTime now = DateTime.Now;
            results[measuring.identifier] = new Sample
            {
                timeStamp = new Time
                {
                    year = (uint)now.Year, month = (uint)now.Month, day = (uint)now.Day,
                    hour = (uint)now.Hour, minute = (uint)now.Minute, second = (uint)now.Second,
                },
                temperature = 25,
                LabCh = Angles.Select(_ => (float[])labCh.Clone()).ToArray(),
                spectralValues = Angles.Select(_ => (float[])spectral.Clone()).ToArray(),
            };
            measuring.status |= 2;
            measuring = null;
        }

        public uint GetJobResult(string jobName, int index, ref Job job, ref Time timeStamp, ref Sample sample,
            ref Sample[] samples, ref ProfileData[] profiles)
        {
            if (!connected) return Reply(Answer.NotConnected);
            job = jobs.Values.FirstOrDefault(j => j.name == jobName);
            if (job == null) return Reply(Answer.JOB_NOT_FOUND);
            results.TryGetValue(job.identifier, out sample);
            timeStamp = sample?.timeStamp;
            samples = new Sample[0];
            profiles = new ProfileData[0];
            return Reply(Answer.OK);
        }
    }
}
