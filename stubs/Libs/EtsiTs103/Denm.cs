// Small replacement of the outside library Braroro.Ccam.Etsi.Ts103 (DENM of EN 302 637-3 V1.2.2, TS 102 894-2 V1.2.1), written for this project.
using System;
using Com.Objsys.Asn1.Runtime;

namespace Braroro.Ccam.Etsi.Ts103
{
    /// <summary>
    /// An INTEGER type constrained to lb..ub; the range is checked when encoded.
    /// </summary>
    public abstract class ConstrainedInteger : Asn1Integer
    {
        private readonly long lb;
        private readonly long ub;

        protected ConstrainedInteger(long value, long lb, long ub) : base(value)
        {
            this.lb = lb;
            this.ub = ub;
        }

        public void Encode(Asn1PerEncodeBuffer buffer)
        {
            buffer.EncodeConstrainedWholeNumber(Value, lb, ub);
        }
    }

    public class ItsPduHeader_messageID : ConstrainedInteger
    {
        public ItsPduHeader_messageID(long value) : base(value, 0, 255)
        {
        }
    }

    public class StationID : ConstrainedInteger
    {
        public StationID(long value) : base(value, 0, 4294967295)
        {
        }
    }

    public class TimestampIts : ConstrainedInteger
    {
        public TimestampIts(long value) : base(value, 0, 4398046511103)
        {
        }
    }

    public class Latitude : ConstrainedInteger
    {
        public Latitude(long value) : base(value, -900000000, 900000001)
        {
        }
    }

    public class Longitude : ConstrainedInteger
    {
        public Longitude(long value) : base(value, -1800000000, 1800000001)
        {
        }
    }

    public class ValidityDuration : ConstrainedInteger
    {
        public ValidityDuration(long value) : base(value, 0, 86400)
        {
        }
    }

    public class StationType : ConstrainedInteger
    {
        public StationType(long value) : base(value, 0, 255)
        {
        }
    }

    public class InformationQuality : ConstrainedInteger
    {
        public InformationQuality(long value) : base(value, 0, 7)
        {
        }
    }

    public class DENM
    {
        public ItsPduHeader header;
        public DecentralizedEnvironmentalNotificationMessage denm;

        public void Encode(Asn1PerEncodeBuffer buffer)
        {
            header.Encode(buffer);
            denm.Encode(buffer);
        }
    }

    public class ItsPduHeader
    {
        public Asn1Integer protocolVersion;
        public ItsPduHeader_messageID messageID;
        public StationID stationID;

        public void Encode(Asn1PerEncodeBuffer buffer)
        {
            buffer.EncodeConstrainedWholeNumber(protocolVersion.Value, 0, 255);
            messageID.Encode(buffer);
            stationID.Encode(buffer);
        }
    }

    /// <summary>
    /// The location and alacarte containers are never present.
    /// </summary>
    public class DecentralizedEnvironmentalNotificationMessage
    {
        public ManagementContainer management;
        public SituationContainer situation;

        public void Encode(Asn1PerEncodeBuffer buffer)
        {
            buffer.EncodeBit(situation != null);
            buffer.EncodeBit(false);
            buffer.EncodeBit(false);
            management.Encode(buffer);
            situation?.Encode(buffer);
        }
    }

    /// <summary>
    /// termination, relevanceDistance, relevanceTrafficDirection and transmissionInterval are never present.
    /// </summary>
    public class ManagementContainer
    {
        public ActionID actionID;
        public TimestampIts detectionTime;
        public TimestampIts referenceTime;
        public ReferencePosition eventPosition;
        public ValidityDuration validityDuration;
        public StationType stationType;

        public void Encode(Asn1PerEncodeBuffer buffer)
        {
            buffer.EncodeBit(false);
            buffer.EncodeBit(false);
            buffer.EncodeBit(false);
            buffer.EncodeBit(false);
            buffer.EncodeBit(validityDuration != null);
            buffer.EncodeBit(false);
            actionID.Encode(buffer);
            detectionTime.Encode(buffer);
            referenceTime.Encode(buffer);
            eventPosition.Encode(buffer);
            validityDuration?.Encode(buffer);
            stationType.Encode(buffer);
        }
    }

    public class ActionID
    {
        private readonly StationID originatingStationID;
        private readonly long sequenceNumber;

        public ActionID(long originatingStationID, long sequenceNumber)
        {
            this.originatingStationID = new StationID(originatingStationID);
            this.sequenceNumber = sequenceNumber;
        }

        public void Encode(Asn1PerEncodeBuffer buffer)
        {
            originatingStationID.Encode(buffer);
            buffer.EncodeConstrainedWholeNumber(sequenceNumber, 0, 65535);
        }
    }

    public class ReferencePosition
    {
        private readonly Latitude latitude;
        private readonly Longitude longitude;
        private readonly PosConfidenceEllipse positionConfidenceEllipse;
        private readonly Altitude altitude;

        public ReferencePosition(Latitude latitude, Longitude longitude, PosConfidenceEllipse positionConfidenceEllipse, Altitude altitude)
        {
            this.latitude = latitude;
            this.longitude = longitude;
            this.positionConfidenceEllipse = positionConfidenceEllipse;
            this.altitude = altitude;
        }

        public void Encode(Asn1PerEncodeBuffer buffer)
        {
            latitude.Encode(buffer);
            longitude.Encode(buffer);
            positionConfidenceEllipse.Encode(buffer);
            altitude.Encode(buffer);
        }
    }

    public class PosConfidenceEllipse
    {
        private readonly long semiMajorConfidence;
        private readonly long semiMinorConfidence;
        private readonly long semiMajorOrientation;

        public PosConfidenceEllipse(long semiMajorConfidence, long semiMinorConfidence, long semiMajorOrientation)
        {
            this.semiMajorConfidence = semiMajorConfidence;
            this.semiMinorConfidence = semiMinorConfidence;
            this.semiMajorOrientation = semiMajorOrientation;
        }

        public void Encode(Asn1PerEncodeBuffer buffer)
        {
            buffer.EncodeConstrainedWholeNumber(semiMajorConfidence, 0, 4095);
            buffer.EncodeConstrainedWholeNumber(semiMinorConfidence, 0, 4095);
            buffer.EncodeConstrainedWholeNumber(semiMajorOrientation, 0, 3601);
        }
    }

    /// <summary>
    /// ENUMERATED of 16 values, written as the index.
    /// </summary>
    public class AltitudeConfidence
    {
        private readonly int index;

        private AltitudeConfidence(int index)
        {
            this.index = index;
        }

        public static AltitudeConfidence unavailable()
        {
            return new AltitudeConfidence(15);
        }

        public void Encode(Asn1PerEncodeBuffer buffer)
        {
            buffer.EncodeConstrainedWholeNumber(index, 0, 15);
        }
    }

    public class Altitude
    {
        private readonly long altitudeValue;
        private readonly AltitudeConfidence altitudeConfidence;

        public Altitude(long altitudeValue, AltitudeConfidence altitudeConfidence)
        {
            this.altitudeValue = altitudeValue;
            this.altitudeConfidence = altitudeConfidence;
        }

        public void Encode(Asn1PerEncodeBuffer buffer)
        {
            buffer.EncodeConstrainedWholeNumber(altitudeValue, -100000, 800001);
            altitudeConfidence.Encode(buffer);
        }
    }

    /// <summary>
    /// linkedCause and eventHistory are never present.
    /// </summary>
    public class SituationContainer
    {
        public InformationQuality informationQuality;
        public CauseCode eventType;

        public void Encode(Asn1PerEncodeBuffer buffer)
        {
            buffer.EncodeBit(false);
            buffer.EncodeBit(false);
            buffer.EncodeBit(false);
            informationQuality.Encode(buffer);
            eventType.Encode(buffer);
        }
    }

    /// <summary>
    /// The constructor rejects a code or subcode outside 0..255.
    /// </summary>
    public class CauseCode
    {
        private readonly long causeCode;
        private readonly long subCauseCode;

        public CauseCode(long causeCode, long subCauseCode)
        {
            if (causeCode < 0 || causeCode > 255)
            {
                throw new ArgumentOutOfRangeException(nameof(causeCode), causeCode, "Value not in range 0..255");
            }

            if (subCauseCode < 0 || subCauseCode > 255)
            {
                throw new ArgumentOutOfRangeException(nameof(subCauseCode), subCauseCode, "Value not in range 0..255");
            }

            this.causeCode = causeCode;
            this.subCauseCode = subCauseCode;
        }

        public void Encode(Asn1PerEncodeBuffer buffer)
        {
            buffer.EncodeConstrainedWholeNumber(causeCode, 0, 255);
            buffer.EncodeConstrainedWholeNumber(subCauseCode, 0, 255);
        }
    }
}
