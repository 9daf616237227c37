namespace Obritec.Core.Sim;

/// <summary>
/// One frame of aircraft state, in flat SI-converted units.
/// Pure data — typed, no JSON, no I/O. Serialisation lives in the
/// JsonlRecorder; deserialisation lives in JsonlStreamSource. The
/// sim client converts JSON ↔ this shape per the protocol doc's
/// converter table (e.g. <c>altitude_ft: ALTITUDE FEET</c> →
/// <c>AltitudeFt</c>; <c>ias_kt: AIRSPEED INDICATED</c> → m/s × 1.94384).
/// </summary>
/// <remarks>
/// Field declaration order is canonical — <see cref="JsonlStreamSource"/>
/// reads JSONL by ordinal column, and any reorder invalidates every
/// fixture file on disk. Append-only for future-compat.
/// </remarks>
public readonly record struct AircraftStateFrame(
    double AltitudeFt,
    double AglFt,
    double IasKt,
    double Mach,
    double VerticalSpeedFpm,
    double HeadingDegMagnetic,
    bool OnGround,
    double TrailingEdgeFlapsDeg,
    double LeadingEdgeFlapsPct,
    double SpoilersPct,
    double GearPctExtended,
    double AltimeterSettingMb,
    double HeadingDegTrue,
    double LatitudeDeg,
    double LongitudeDeg,
    double TrueAltitudeFt,
    double SimTimeSec,
    double N1LeftPct,
    double N1RightPct,
    double NavFrequencyMhz,
    double NavCourseDeg,
    bool NavTuned,
    double SpoilersRightPct,
    double GroundSpeedKt,
    double WindDirDegTrue,
    double WindKt,
    double StaticAirTempC,
    double TotalAirTempC,
    double MagVarDeg,
    // Flight-control surface telemetry, appended. Elevator
    // is the primary actuator path; column-with-ap separates the two.
    // All normalized [-1..1] from 0; custom tail values preserved.
    // Surface-deflection rows are radians
    // (raw `<FlightModel>` ELEVATOR DEFLECTION etc.), left as-is.
    double ElevatorInput,
    double ColumnWithAp,
    double ElevatorDeflectionRad,
    double PitchDeg,
    double BankDeg,
    double AileronInput,
    double AileronDeflectionRad,
    double RudderInput,
    double RudderDeflectionRad,
    // Engine levers, appended. Linear LEVER POSITION
    // 0..100 %, separate from N1 RPM (the engine's response to lever
    // input). ENGINE_TYPE captured in PlaneMetadata since it's
    // per-aircraft constant.
    double ThrustLeverLeftPct,
    double ThrustLeverRightPct
);
