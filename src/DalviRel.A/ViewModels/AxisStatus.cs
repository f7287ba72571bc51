/*
 * Holds one axis's state as bindable properties: its index, selection flag, position, motion
 * readings, status texts, error codes, limit text and status flags. Every setter passes the
 * backing field and the new value to UpdateProperty from BindableBase. Nothing here reads
 * hardware, so each value changes only when code elsewhere assigns it.
 */
using DalviRel.Servo;
using MYLibrary.Bindings;

namespace DalviRel.A.ViewModels
{
    public class AxisStatus : BindableBase
    {
        private int _AxisName;
        /// <summary>
        /// AxisController passes this as the servo axis index in every servo call, so it is more
        /// than a label, and its default is zero until it is assigned.
        /// </summary>
        public int AxisName
        {
            get { return _AxisName; }
            set { UpdateProperty(ref _AxisName, value); }
        }

        private bool _AxisSelectedForMotion;
        /// <summary>
        /// Only stored; nothing in this class acts on the selection.
        /// </summary>
        public bool AxisSelectedForMotion
        {
            get { return _AxisSelectedForMotion; }
            set { UpdateProperty(ref _AxisSelectedForMotion, value); }
        }

        private double _AxisPosition;
        /// <summary>
        /// AxisController computes step targets from this value, so if it is not refreshed the step
        /// target is off by the same amount.
        /// </summary>
        public double AxisPosition
        {
            get { return _AxisPosition; }
            set { UpdateProperty(ref _AxisPosition, value); }
        }

        private double _GetFAcceleration;
        /// <summary>
        /// The Get-prefixed numeric values are plain stored doubles that default to zero; nothing
        /// in this class fills or checks them.
        /// </summary>
        public double GetFAcceleration
        {
            get { return _GetFAcceleration; }
            set { UpdateProperty(ref _GetFAcceleration, value); }
        }

        private double _GetRAcceleration;
        public double GetRAcceleration
        {
            get { return _GetRAcceleration; }
            set { UpdateProperty(ref _GetRAcceleration, value); }
        }

        private double _GetSAcceleration;
        public double GetSAcceleration
        {
            get { return _GetSAcceleration; }
            set { UpdateProperty(ref _GetSAcceleration, value); }
        }

        private double _GetSDeceleration;
        public double GetSDeceleration
        {
            get { return _GetSDeceleration; }
            set { UpdateProperty(ref _GetSDeceleration, value); }
        }

        private double _GetFPosition;
        public double GetFPosition
        {
            get { return _GetFPosition; }
            set { UpdateProperty(ref _GetFPosition, value); }
        }

        private double _GetRPosition;
        public double GetRPosition
        {
            get { return _GetRPosition; }
            set { UpdateProperty(ref _GetRPosition, value); }
        }

        private double _GetFJerk;
        public double GetFJerk
        {
            get { return _GetFJerk; }
            set { UpdateProperty(ref _GetFJerk, value); }
        }

        private double _GetRJerk;
        public double GetRJerk
        {
            get { return _GetRJerk; }
            set { UpdateProperty(ref _GetRJerk, value); }
        }

        private double _GetSJerk;
        public double GetSJerk
        {
            get { return _GetSJerk; }
            set { UpdateProperty(ref _GetSJerk, value); }
        }

        private double _GetFVelocity;
        public double GetFVelocity
        {
            get { return _GetFVelocity; }
            set { UpdateProperty(ref _GetFVelocity, value); }
        }

        private double _GetRVelocity;
        public double GetRVelocity
        {
            get { return _GetRVelocity; }
            set { UpdateProperty(ref _GetRVelocity, value); }
        }

        private double _GetSVelocity;
        public double GetSVelocity
        {
            get { return _GetSVelocity; }
            set { UpdateProperty(ref _GetSVelocity, value); }
        }

        /// <summary>
        /// The status texts are stored apart from the Status flags below, and nothing here keeps
        /// the two consistent.
        /// </summary>
        private string _GetAxisStatus;
        public string GetAxisStatus
        {
            get { return _GetAxisStatus; }
            set { UpdateProperty(ref _GetAxisStatus, value); }
        }

        private string _GetPowerStatus;
        public string GetPowerStatus
        {
            get { return _GetPowerStatus; }
            set { UpdateProperty(ref _GetPowerStatus, value); }
        }

        private string _GetAxisHomeStatus;
        public string GetAxisHomeStatus
        {
            get { return _GetAxisHomeStatus; }
            set { UpdateProperty(ref _GetAxisHomeStatus, value); }
        }

        private int _GetAxisErrorCode;
        /// <summary>
        /// Two separate integer codes, each zero by default until assigned.
        /// </summary>
        public int GetAxisErrorCode
        {
            get { return _GetAxisErrorCode; }
            set { UpdateProperty(ref _GetAxisErrorCode, value); }
        }

        private int _GetControlErrorCode;
        public int GetControlErrorCode
        {
            get { return _GetControlErrorCode; }
            set { UpdateProperty(ref _GetControlErrorCode, value); }
        }

        private EnumAxisStatus _Status;
        /// <summary>
        /// Flag-style status value; AxisController tests the Motion bit on readings taken straight
        /// from the servo, not on this property.
        /// </summary>
        public EnumAxisStatus Status
        {
            get { return _Status; }
            set { UpdateProperty(ref _Status, value); }
        }

        private string _LimitStatus;
        public string LimitStatus
        {
            get { return _LimitStatus; }
            set { UpdateProperty(ref _LimitStatus, value); }
        }

        /// <summary>
        /// Gives "index - position"; for example, axis 2 at 10.5 becomes "2 - 10.5", with the
        /// number formatted by the current culture.
        /// </summary>
        public override string ToString()
        {
            return $"{AxisName} - {AxisPosition}";
        }
    }
}
