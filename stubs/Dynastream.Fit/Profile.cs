// Stand-in for the Garmin FIT SDK (Dynastream.Fit): the profile messages and types SoltaRex uses, with field
// numbers, base types, scales and subfields as the public FIT profile defines them.
using System;

namespace Dynastream.Fit
{
    /// <summary>FIT file type (file_id.type).</summary>
    public enum File : byte
    {
        Device = 1,
        Settings = 2,
        Sport = 3,
        Activity = 4,
        Workout = 5,
        Course = 6
    }

    /// <summary>FIT sport.</summary>
    public enum Sport : byte
    {
        Generic = 0,
        Running = 1,
        Cycling = 2,
        Transition = 3,
        FitnessEquipment = 4,
        Swimming = 5,
        Training = 10,
        Walking = 11,
        Hiking = 17
    }

    /// <summary>Where a device's data comes from (device_info.source_type).</summary>
    public enum SourceType : byte
    {
        Ant = 0,
        Antplus = 1,
        Bluetooth = 2,
        BluetoothLowEnergy = 3,
        Wifi = 4,
        Local = 5
    }

    /// <summary>How a workout step ends (workout_step.duration_type).</summary>
    public enum WktStepDuration : byte
    {
        Time = 0,
        Distance = 1,
        HrLessThan = 2,
        HrGreaterThan = 3,
        Calories = 4,
        Open = 5,
        RepeatUntilStepsCmplt = 6,
        RepeatUntilTime = 7,
        RepeatUntilDistance = 8,
        RepeatUntilCalories = 9,
        RepeatUntilHrLessThan = 10,
        RepeatUntilHrGreaterThan = 11,
        RepeatUntilPowerLessThan = 12,
        RepeatUntilPowerGreaterThan = 13,
        PowerLessThan = 14,
        PowerGreaterThan = 15,
        RepetitionTime = 28,
        Reps = 29
    }

    /// <summary>What a workout step targets (workout_step.target_type).</summary>
    public enum WktStepTarget : byte
    {
        Speed = 0,
        HeartRate = 1,
        Open = 2,
        Cadence = 3,
        Power = 4,
        Grade = 5,
        Resistance = 6
    }

    /// <summary>Workout step intensity.</summary>
    public enum Intensity : byte
    {
        Active = 0,
        Rest = 1,
        Warmup = 2,
        Cooldown = 3,
        Recovery = 4,
        Interval = 5,
        Other = 6
    }

    /// <summary>file_id (message 0).</summary>
    public class FileIdMesg : Mesg
    {
        /// <summary>Creates an empty file_id message.</summary>
        public FileIdMesg() : base("FileId", 0)
        {
        }

        /// <summary>Sets type (field 0).</summary>
        public void SetType(File? type) => Set(0, 0x00, (double?)type);

        /// <summary>Sets manufacturer (field 1).</summary>
        public void SetManufacturer(ushort? manufacturer) => Set(1, 0x84, manufacturer);

        /// <summary>Sets product (field 2).</summary>
        public void SetProduct(ushort? product) => Set(2, 0x84, product);

        /// <summary>Sets serial_number (field 3).</summary>
        public void SetSerialNumber(uint? serialNumber) => Set(3, 0x8C, serialNumber);

        /// <summary>Sets time_created (field 4).</summary>
        public void SetTimeCreated(DateTime timeCreated) => Set(4, 0x86, timeCreated?.GetTimeStamp());
    }

    /// <summary>device_info (message 23).</summary>
    public class DeviceInfoMesg : Mesg
    {
        /// <summary>Creates an empty device_info message.</summary>
        public DeviceInfoMesg() : base("DeviceInfo", 23)
        {
        }

        /// <summary>Sets timestamp (field 253).</summary>
        public void SetTimestamp(DateTime timestamp) => Set(253, 0x86, timestamp?.GetTimeStamp());

        /// <summary>Sets device_index (field 0).</summary>
        public void SetDeviceIndex(byte? deviceIndex) => Set(0, 0x02, deviceIndex);

        /// <summary>Sets device_type (field 1).</summary>
        public void SetDeviceType(byte? deviceType) => Set(1, 0x02, deviceType);

        /// <summary>Sets manufacturer (field 2).</summary>
        public void SetManufacturer(ushort? manufacturer) => Set(2, 0x84, manufacturer);

        /// <summary>Sets serial_number (field 3).</summary>
        public void SetSerialNumber(uint? serialNumber) => Set(3, 0x8C, serialNumber);

        /// <summary>Sets product (field 4).</summary>
        public void SetProduct(ushort? product) => Set(4, 0x84, product);

        /// <summary>Sets software_version (field 5, scale 100).</summary>
        public void SetSoftwareVersion(float? softwareVersion) => Set(5, 0x84, softwareVersion, 100);

        /// <summary>Sets source_type (field 25).</summary>
        public void SetSourceType(SourceType? sourceType) => Set(25, 0x00, (double?)sourceType);

        /// <summary>Sets product_name (field 27).</summary>
        public void SetProductName(string productName) => SetString(27, productName);
    }

    /// <summary>record (message 20).</summary>
    public class RecordMesg : Mesg
    {
        /// <summary>Creates an empty record message.</summary>
        public RecordMesg() : base("Record", 20)
        {
        }

        /// <summary>Sets timestamp (field 253).</summary>
        public void SetTimestamp(DateTime timestamp) => Set(253, 0x86, timestamp?.GetTimeStamp());

        /// <summary>position_lat in semicircles (field 0).</summary>
        public int? GetPositionLat() => (int?)Get(0);

        /// <summary>Sets position_lat in semicircles (field 0).</summary>
        public void SetPositionLat(int? positionLat) => Set(0, 0x85, positionLat);

        /// <summary>position_long in semicircles (field 1).</summary>
        public int? GetPositionLong() => (int?)Get(1);

        /// <summary>Sets position_long in semicircles (field 1).</summary>
        public void SetPositionLong(int? positionLong) => Set(1, 0x85, positionLong);

        /// <summary>altitude in m (field 2, scale 5, offset 500).</summary>
        public float? GetAltitude() => Get(2, 5, 500);

        /// <summary>Sets altitude in m (field 2).</summary>
        public void SetAltitude(float? altitude) => Set(2, 0x84, altitude, 5, 500);

        /// <summary>distance in m (field 5, scale 100).</summary>
        public float? GetDistance() => Get(5, 100, 0);

        /// <summary>Sets distance in m (field 5).</summary>
        public void SetDistance(float? distance) => Set(5, 0x86, distance, 100);

        /// <summary>speed in m/s (field 6, scale 1000).</summary>
        public float? GetSpeed() => Get(6, 1000, 0);

        /// <summary>Sets speed in m/s (field 6).</summary>
        public void SetSpeed(float? speed) => Set(6, 0x84, speed, 1000);

        /// <summary>Sets power in W (field 7).</summary>
        public void SetPower(ushort? power) => Set(7, 0x84, power);

        /// <summary>Sets cadence in rpm (field 4).</summary>
        public void SetCadence(byte? cadence) => Set(4, 0x02, cadence);

        /// <summary>Sets heart_rate in bpm (field 3).</summary>
        public void SetHeartRate(byte? heartRate) => Set(3, 0x02, heartRate);
    }

    /// <summary>FIT event (event.event).</summary>
    public enum Event : byte
    {
        Timer = 0
    }

    /// <summary>FIT event type (event.event_type).</summary>
    public enum EventType : byte
    {
        Start = 0,
        StopAll = 4
    }

    /// <summary>event (message 21).</summary>
    public class EventMesg : Mesg
    {
        /// <summary>Creates an empty event message.</summary>
        public EventMesg() : base("Event", 21)
        {
        }

        /// <summary>Sets timestamp (field 253).</summary>
        public void SetTimestamp(DateTime timestamp) => Set(253, 0x86, timestamp?.GetTimeStamp());

        /// <summary>Sets event (field 0).</summary>
        public void SetEvent(Event? value) => Set(0, 0x00, (double?)value);

        /// <summary>Sets event_type (field 1).</summary>
        public void SetEventType(EventType? eventType) => Set(1, 0x00, (double?)eventType);
    }

    /// <summary>lap (message 19).</summary>
    public class LapMesg : Mesg
    {
        /// <summary>Creates an empty lap message.</summary>
        public LapMesg() : base("Lap", 19)
        {
        }

        /// <summary>Sets timestamp (field 253).</summary>
        public void SetTimestamp(DateTime timestamp) => Set(253, 0x86, timestamp?.GetTimeStamp());

        /// <summary>Sets start_time (field 2).</summary>
        public void SetStartTime(DateTime startTime) => Set(2, 0x86, startTime?.GetTimeStamp());

        /// <summary>Sets total_elapsed_time in s (field 7, scale 1000).</summary>
        public void SetTotalElapsedTime(float? totalElapsedTime) => Set(7, 0x86, totalElapsedTime, 1000);

        /// <summary>Sets total_timer_time in s (field 8, scale 1000).</summary>
        public void SetTotalTimerTime(float? totalTimerTime) => Set(8, 0x86, totalTimerTime, 1000);

        /// <summary>Sets total_distance in m (field 9, scale 100).</summary>
        public void SetTotalDistance(float? totalDistance) => Set(9, 0x86, totalDistance, 100);
    }

    /// <summary>session (message 18).</summary>
    public class SessionMesg : Mesg
    {
        /// <summary>Creates an empty session message.</summary>
        public SessionMesg() : base("Session", 18)
        {
        }

        /// <summary>Sets timestamp (field 253).</summary>
        public void SetTimestamp(DateTime timestamp) => Set(253, 0x86, timestamp?.GetTimeStamp());

        /// <summary>Sets start_time (field 2).</summary>
        public void SetStartTime(DateTime startTime) => Set(2, 0x86, startTime?.GetTimeStamp());

        /// <summary>Sets sport (field 5).</summary>
        public void SetSport(Sport? sport) => Set(5, 0x00, (double?)sport);

        /// <summary>Sets total_elapsed_time in s (field 7, scale 1000).</summary>
        public void SetTotalElapsedTime(float? totalElapsedTime) => Set(7, 0x86, totalElapsedTime, 1000);

        /// <summary>Sets total_timer_time in s (field 8, scale 1000).</summary>
        public void SetTotalTimerTime(float? totalTimerTime) => Set(8, 0x86, totalTimerTime, 1000);

        /// <summary>Sets total_distance in m (field 9, scale 100).</summary>
        public void SetTotalDistance(float? totalDistance) => Set(9, 0x86, totalDistance, 100);

        /// <summary>Sets total_calories in kcal (field 11).</summary>
        public void SetTotalCalories(ushort? totalCalories) => Set(11, 0x84, totalCalories);

        /// <summary>Sets avg_speed in m/s (field 14, scale 1000).</summary>
        public void SetAvgSpeed(float? avgSpeed) => Set(14, 0x84, avgSpeed, 1000);

        /// <summary>Sets avg_heart_rate in bpm (field 16).</summary>
        public void SetAvgHeartRate(byte? avgHeartRate) => Set(16, 0x02, avgHeartRate);

        /// <summary>Sets max_heart_rate in bpm (field 17).</summary>
        public void SetMaxHeartRate(byte? maxHeartRate) => Set(17, 0x02, maxHeartRate);

        /// <summary>Sets avg_cadence in rpm (field 18).</summary>
        public void SetAvgCadence(byte? avgCadence) => Set(18, 0x02, avgCadence);

        /// <summary>Sets avg_power in W (field 20).</summary>
        public void SetAvgPower(ushort? avgPower) => Set(20, 0x84, avgPower);

        /// <summary>Sets max_power in W (field 21).</summary>
        public void SetMaxPower(ushort? maxPower) => Set(21, 0x84, maxPower);

        /// <summary>Sets total_ascent in m (field 22).</summary>
        public void SetTotalAscent(ushort? totalAscent) => Set(22, 0x84, totalAscent);
    }

    /// <summary>activity (message 34).</summary>
    public class ActivityMesg : Mesg
    {
        /// <summary>Creates an empty activity message.</summary>
        public ActivityMesg() : base("Activity", 34)
        {
        }

        /// <summary>Sets timestamp (field 253).</summary>
        public void SetTimestamp(DateTime timestamp) => Set(253, 0x86, timestamp?.GetTimeStamp());

        /// <summary>Sets total_timer_time in s (field 0, scale 1000).</summary>
        public void SetTotalTimerTime(float? totalTimerTime) => Set(0, 0x86, totalTimerTime, 1000);

        /// <summary>Sets num_sessions (field 1).</summary>
        public void SetNumSessions(ushort? numSessions) => Set(1, 0x84, numSessions);
    }

    /// <summary>workout (message 26).</summary>
    public class WorkoutMesg : Mesg
    {
        /// <summary>Creates an empty workout message.</summary>
        public WorkoutMesg() : base("Workout", 26)
        {
        }

        /// <summary>wkt_name (field 8).</summary>
        public string GetWktNameAsString() => GetString(8);

        /// <summary>sport (field 4).</summary>
        public Sport? GetSport() => (Sport?)Get(4);
    }

    /// <summary>workout_step (message 27).</summary>
    public class WorkoutStepMesg : Mesg
    {
        /// <summary>Creates an empty workout_step message.</summary>
        public WorkoutStepMesg() : base("WorkoutStep", 27)
        {
        }

        /// <summary>wkt_step_name (field 0).</summary>
        public string GetWktStepNameAsString() => GetString(0);

        /// <summary>duration_type (field 1).</summary>
        public WktStepDuration? GetDurationType() => (WktStepDuration?)Get(1);

        /// <summary>duration_value (field 2), raw: ms, cm, a step index, ... by duration_type.</summary>
        public uint? GetDurationValue() => (uint?)Get(2);

        /// <summary>duration_time in s (scale 1000), when duration_type is Time or RepetitionTime.</summary>
        public float? GetDurationTime() => DurationIs(WktStepDuration.Time, WktStepDuration.RepetitionTime) ? Get(2, 1000, 0) : null;

        /// <summary>duration_distance in m (scale 100), when duration_type is Distance.</summary>
        public float? GetDurationDistance() => DurationIs(WktStepDuration.Distance) ? Get(2, 100, 0) : null;

        /// <summary>duration_reps, when duration_type is Reps.</summary>
        public uint? GetDurationReps() => DurationIs(WktStepDuration.Reps) ? GetDurationValue() : null;

        /// <summary>target_type (field 3).</summary>
        public WktStepTarget? GetTargetType() => (WktStepTarget?)Get(3);

        /// <summary>target_value (field 4), raw: a zone, or the repeat count of a repeat step.</summary>
        public uint? GetTargetValue() => (uint?)Get(4);

        /// <summary>target_power_zone, when target_type is Power.</summary>
        public uint? GetTargetPowerZone() => GetTargetType() == WktStepTarget.Power ? GetTargetValue() : null;

        /// <summary>custom_target_value_low (field 5), raw.</summary>
        public uint? GetCustomTargetValueLow() => (uint?)Get(5);

        /// <summary>custom_target_value_high (field 6), raw.</summary>
        public uint? GetCustomTargetValueHigh() => (uint?)Get(6);

        /// <summary>custom_target_power_low (% FTP up to 1000, else W + 1000), when target_type is Power.</summary>
        public uint? GetCustomTargetPowerLow() => GetTargetType() == WktStepTarget.Power ? GetCustomTargetValueLow() : null;

        /// <summary>custom_target_power_high (% FTP up to 1000, else W + 1000), when target_type is Power.</summary>
        public uint? GetCustomTargetPowerHigh() => GetTargetType() == WktStepTarget.Power ? GetCustomTargetValueHigh() : null;

        /// <summary>intensity (field 7).</summary>
        public Intensity? GetIntensity() => (Intensity?)Get(7);

        /// <summary>notes (field 8).</summary>
        public string GetNotesAsString() => GetString(8);

        bool DurationIs(params WktStepDuration[] types) => GetDurationType() is WktStepDuration d && Array.IndexOf(types, d) >= 0;
    }
}
