/*
 * A bindable grid row for one panel circuit. It pairs the slot the circuit holds now with a
 * proposed slot and carries display text about the circuit. ProposedSlot, Status and
 * PredictedNumber raise change notifications only when their value really changes; the other
 * properties raise nothing.
 */
using System.ComponentModel;

namespace PELBEZA.Models
{
    public sealed class PanelCircuitRow : INotifyPropertyChanged
    {
        public string Key = "";

        /// <summary>
        /// Setting CurrentSlot raises nothing, so a bound Moved cell is not refreshed when
        /// CurrentSlot changes.
        /// </summary>
        public int    CurrentSlot { get; set; }

        private int _proposedSlot;
        public int ProposedSlot
        {
            get { return _proposedSlot; }
            // Moved is derived from ProposedSlot, so both names are raised together; without the
            // second, a view showing Moved would go stale.
            set { if (_proposedSlot != value) { _proposedSlot = value; Raise("ProposedSlot"); Raise("Moved"); } }
        }

        public string Description { get; set; }
        public string CircuitNumber { get; set; }
        public string LoadName      { get; set; }
        public string KindText      { get; set; }
        public string Rating        { get; set; }
        public string LoadText      { get; set; }

        private string _status = "";
        public string Status
        {
            get { return _status; }
            set { if (_status != value) { _status = value; Raise("Status"); } }
        }

        public string LoadClassification { get; set; }

        public bool   Locked        { get; set; }

        private string _predictedNumber = "";
        public string PredictedNumber
        {
            get { return _predictedNumber; }
            set { if (_predictedNumber != value) { _predictedNumber = value; Raise("PredictedNumber"); } }
        }

        public bool Moved
        {
            get { return ProposedSlot != CurrentSlot; }
        }

        public string LockText
        {
            get { return Locked ? "Locked" : ""; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Raise(string p)
        {
            // The handler is copied to a local before the null check, so an unsubscribe between
            // the check and the call cannot cause a null invocation.
            var h = PropertyChanged;
            if (h != null) h.Invoke(this, new PropertyChangedEventArgs(p));
        }

        public override string ToString()
        {
            return "Slot " + CurrentSlot + " " + Description;
        }
    }
}
