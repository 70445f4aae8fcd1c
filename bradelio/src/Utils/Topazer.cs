/*
 * Wraps a Topaz instrument handle and turns its measurement jobs into MeasurementItem lists for
 * upload. Connect should run first: it opens the device and caches the device details in Info,
 * whose Angles supplies the geometry names that GetJobResult attaches to each reading.
 * StartMeasureMode starts a job on the instrument, polls until the device leaves measure mode, and
 * then reads that job's results through GetJobResult. Most device calls return a raw uint answer
 * that is compared with Answer.OK. handleAnswer builds a log line from that answer, and
 * AnswerToString maps codes outside the enum to a fixed text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xrite.Device_ManagedCpp.TopazManaged;
using bradelio.Models;

namespace bradelio.Utils
{

    /// <summary>
    /// https://help.xrite.com/display/ESDK/Work+with+the+TopazManaged+API
    /// </summary>
    public class Topazer
    {
        public Topaz Device { get; private set; }
        /// <summary>
        /// Stays null until Connect runs. GetJobResult reads it for the angle count and names, so
        /// results read without it are labelled by row index.
        /// </summary>
        public DeviceInfo Info { get; private set; }

        public Topazer()
        {
            Device = new Topaz();
        }
        public uint Connect()
        {
            var answer = Device.connect();
            // Device details are read straight after connect whatever the answer is, so Info
            // reflects this connection; if the read throws, Info becomes null.
            Info = GetDeviceInfo();
            return answer;
        }

        public uint DisConnect()
        {
            return Device.disconnect();
        }

        public uint DeleteJob(string jobId)
        {
            return Device.DeleteJob(jobId);
        }

        public DeviceInfo? GetDeviceInfo()
        {
            // Each ref value starts empty and is passed to the device by reference. The returned
            // DeviceInfo carries whatever the call leaves in them, even when the answer is not OK.
            var serial = "";
            var whiteTile = "";
            var calibration = "";
            var version = "";
            string[]? angles = null;


            try
            {
                var answer = Device.getDeviceInformation(ref serial, ref whiteTile, ref calibration, ref version, ref angles);
                this.handleAnswer("getDeviceInformation",answer);
                if(answer == (uint)Answer.OK)
                {
                    foreach (var item in angles)
                    {
                    }  
                }
                // The version string from the device is stored as InstrumentType.
                return new DeviceInfo()
                {
                    Angles = angles,
                    CalibrationDate = calibration,
                    InstrumentType = version,
                    SerialNumber = serial,
                    WhiteTile = whiteTile,
                };
            }
            catch (Exception ex)
            {

            }
            // Null only when the device call throws; any answer code otherwise still yields a
            // DeviceInfo.
            return null;
        }

        public string GetFirmwareInfo()
        {
            string version = "";
            // Returns the text the device wrote into version, or the empty string if the call
            // leaves it untouched.
            var answer = Device.getFirmwareInformation(ref version);
            handleAnswer("getFirmwareInformation",answer);
            return version;
        }

        /// <summary>
        /// True only when the device answers OK; any other code or an exception gives false.
        /// </summary>
        public bool AddJob(string identifier,string name)
        {
            try
            {
                var answer = Device.AddJob(identifier, name, 1);
                if (answer == (uint)Answer.OK)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {

            }
            return false;
        }

        public List<MeasurementItem>? StartMeasureMode(string identifier)
        {
            try
            {
                Device.startMeasureMode(identifier);
                bool inMeasureMode = true;
                // The flag starts true, so at least one poll happens. Polling then repeats with no
                // delay until the device reports that it has left measure mode.
                while (inMeasureMode)
                {
                    Device.isInMeasureMode(ref inMeasureMode);
                }
                // The job identifier also serves as the job name for reading results, so this
                // returns the same list or null that GetJobResult gives. Exceptions anywhere in
                // the sequence also give null.
                return this.GetJobResult( identifier, "MaXX");
            }
            catch (Exception ex)
            {

            }
            return null;
        }

        /// <summary>
        /// With an OK answer and at least one job, the jobs come back sorted by identifier in
        /// descending order, and each is printed. Otherwise the device's array is returned
        /// unchanged, which may be null or empty.
        /// </summary>
        public Job[] GetJobList(int count=10)
        {
            Job[]? jobs = null;
            var answer = Device.GetJobList(ref jobs);
            if (answer == (uint)Answer.OK && jobs != null && jobs.Length > 0)
            {
                var orderedJobs = jobs.OrderByDescending(j => j.identifier).ToArray();

                for (int index = 0; index < orderedJobs.Length; index++)
                {
                    Console.WriteLine("{0}, {1}, {2}", orderedJobs[index].identifier, orderedJobs[index].name, orderedJobs[index].status.ToString());
                }
                return orderedJobs;
                
            }
            return jobs;
        }

        //By JobName Get Result
        public List<MeasurementItem>? GetJobResult(string jobName, string leagcy = "MaXX", int leagcyIndex = 1)
        {
            // There are three outcomes. An empty job name or a non-OK answer gives an empty list.
            // A job whose status lacks the 2 bit gives null. Otherwise the single sample comes
            // first, followed by one item per entry of samples.
            List<MeasurementItem> list = new List<MeasurementItem>();
            if (string.IsNullOrEmpty(jobName)) return list;
            Job? jobOutput = null;
            Time? pTimestampOut = null;
            Sample[]? samples = null;
            ProfileData[]? profiles = null;
            Sample? sample = null;

            // leagcyIndex goes straight to the device, which fills jobOutput, sample and samples
            // by reference.
            var answer = Device.GetJobResult(jobName, leagcyIndex, ref jobOutput, ref pTimestampOut, ref sample, ref samples, ref profiles);
            this.handleAnswer("GetJobResult",answer);
            if (answer == (uint)Answer.OK)
            {
                // Returning null here, rather than the empty list used on the other failure paths,
                // lets callers tell a skipped job apart from no data.
                if((jobOutput.status & 2) != 2)
                {
                    Console.WriteLine("Skip {0}", jobOutput.name);
                    return null;
                }
                if (sample != null)
                {
                    // The device time fields build a DateTime of unspecified kind, which
                    // ToUniversalTime treats as local time and shifts to UTC.
                    DateTime sampleTime = new DateTime((int)sample.timeStamp.year, (int)sample.timeStamp.month, (int)sample.timeStamp.day, (int)sample.timeStamp.hour, (int)sample.timeStamp.minute, (int)sample.timeStamp.second);
                    // Ticks divided by TicksPerSecond counts seconds since 0001-01-01. Subtracting
                    // 62135596800, the seconds up to 1970-01-01, gives Unix seconds, so 1970-01-01
                    // 00:00:00 UTC yields 0. The single sample is named data 0, and samples[n] is
                    // named data n+1.
                    var sampleItem = new MeasurementItem
                    {
                        Id = "data 0",
                        Temperature = sample.temperature.ToString(),
                        Timestamp = (sampleTime.ToUniversalTime().Ticks / TimeSpan.TicksPerSecond) - 62135596800,
                    };
                    var sampleGeometryResults = new List<GeometryResult>();
                    // The angle count comes from Info.Angles when that is known, otherwise from
                    // the LabCh rows. The loop stops at the first row whose L is below -0.5, so
                    // with three angle names and L = -1 in row 2, only two geometries are kept.
                    for (int angleIndex = 0; angleIndex < (Info?.Angles?.Count() ?? sample.LabCh.Length); angleIndex++)
                    {
                        if (sample.LabCh[angleIndex][0] < -0.5f)
                            break;
                        // Geometry falls back to the index text, such as 0, when no angle name
                        // exists for that row.
                        string angle = string.Format("{0}", angleIndex);
                        if (Info?.Angles != null && angleIndex < Info.Angles.Count())
                        {
                            angle = Info.Angles[angleIndex];
                        }
                        // LabCh columns 0, 1 and 2 map to L, A and B, and the spectral row uses
                        // the same angle index.
                        sampleGeometryResults.Add(new GeometryResult
                        {
                            Geometry = angle,
                            Lab = new Lab
                            {
                                L = sample.LabCh[angleIndex][0],
                                B = sample.LabCh[angleIndex][2],
                                A = sample.LabCh[angleIndex][1],
                            },
                            SpectralValues = sample.spectralValues[angleIndex]
                        });
                    }
                    sampleItem.Ma9x = sampleGeometryResults;
                    list.Add(sampleItem);
                }
                // Each entry of samples is converted exactly as the single sample was, with Ids
                // continuing after data 0.
                if (samples!= null && samples.Length > 0)
                {
                    for (int dataIndex = 0; dataIndex < samples.Length; dataIndex++)
                    {
                        var data = samples[dataIndex];
                        DateTime dt = new DateTime((int)data.timeStamp.year, (int)data.timeStamp.month, (int)data.timeStamp.day, (int)data.timeStamp.hour, (int)data.timeStamp.minute, (int)data.timeStamp.second);
                        var item = new MeasurementItem
                        {
                            Id = "data " + (dataIndex + 1).ToString(),
                            Temperature = data.temperature.ToString(),
                            Timestamp = (dt.ToUniversalTime().Ticks / TimeSpan.TicksPerSecond) - 62135596800,
                        };
                        var geometryResults = new List<GeometryResult>();
                        // Uses the same angle bound and the same stop rule on L as the single
                        // sample above.
                        for (int angleIndex = 0; angleIndex < (Info?.Angles?.Count() ?? data.LabCh.Length); angleIndex++)
                        {
                            if (data.LabCh[angleIndex][0] < -0.5f)
                                break;
                            string angle = string.Format("{0}", angleIndex);
                            if (Info?.Angles != null && angleIndex < Info.Angles.Count())
                            {
                                angle = Info.Angles[angleIndex];
                            }
                            geometryResults.Add(new GeometryResult
                            {
                                Geometry = angle,
                                Lab = new Lab
                                {
                                    L = data.LabCh[angleIndex][0],
                                    B = data.LabCh[angleIndex][2],
                                    A = data.LabCh[angleIndex][1],
                                },
                                SpectralValues = data.spectralValues[angleIndex]
                            });
                        }
                        item.Ma9x = geometryResults;
                        list.Add(item);
                    }           
                }
            }
            return list;
        }

        private void handleAnswer(string method, uint answer)
        {
            // Produces text such as "GetJobResult: Answer OK" from the method name and the
            // readable answer.
            var logInfo = string.Format("{0}: Answer {1}",method,AnswerToString(answer));

        }

        private string AnswerToString(uint answer)
        {
            // Codes with no Answer member read as Unknown Answer instead of a bare enum number.
            if (!Enum.IsDefined(typeof(Answer), answer))
            {
                return "Unknown Answer";
            }
            return ((Answer)answer).ToString();
        }
    }
}
