/*
 * Holds the latest battery management readings as plain mutable state: pack-level values, per-cell
 * limits and extremes, status flags and a collection of Cell entries. Every property reads and
 * writes its backing field directly, with no validation, conversion or change notification, so
 * callers fill it and read it back in any order. Cells is an ObservableCollection, so adding or
 * removing entries notifies bound views, but changing a Cell's fields does not, and neither does
 * setting any BMS property.
 */
using System;
using System.Collections.ObjectModel;

namespace _lorvaVia_Extended.Model
{
    /// <summary>
    /// One cell's reading; the three integers are stored as given, with no range checks, and a new
    /// Cell starts with all of them at zero.
    /// </summary>
    public class Cell
    {
        public int Number { get; set; }
        public int Voltage { get; set; }
        public int Temperature { get; set; }

        public Cell() { }
    }

    public class BMS
    {
        private bool isCharging;
        private bool j1772IsConnected;
        /// <summary>
        /// Null until a caller assigns a Version; the property hands back that same reference.
        /// </summary>
        private Version firmwareVersion;
        
        private bool bmsCommunicationError;
        private bool cellCommunicationError;

        //Live system data
        private UInt16 totalVoltage;
        /// <summary>
        /// Current values are signed 16-bit, so each holds -32768 to 32767; CurrentTotal is stored
        /// separately and is not computed from CurrentIn and CurrentOut here.
        /// </summary>
        private Int16 currentIn;
        private Int16 currentOut;
        private Int16 currentTotal;
        /// <summary>
        /// Energy counters are unsigned 32-bit and are only replaced through their setters, never
        /// accumulated inside this class.
        /// </summary>
        private UInt32 energyStored;
        private UInt16 batteryCapacity;
        /// <summary>
        /// State of charge is a single byte, so any value from 0 to 255 is accepted unchanged.
        /// </summary>
        private Byte stateOfCharge;
        private UInt32 energyTodayCollected;
        private UInt32 energyTodayConsumed;
        private UInt32 energyTotalCollected;
        private UInt32 energyTotalConsumed;

        //Live cell data
        private UInt16 cellVoltageMinimum;
        private UInt16 cellVoltageBypass;
        private UInt16 cellVoltageMaximum;
        /// <summary>
        /// Set independently of Cells; nothing in this class keeps it equal to Cells.Count.
        /// </summary>
        private UInt16 numberOfCells;
        private UInt16 cellVoltageLowest;
        private UInt16 cellVoltageHighest;
        /// <summary>
        /// Hold which cell reported the lowest and highest voltage, alongside the values in the two
        /// fields above.
        /// </summary>
        private UInt16 cellVoltageLowestNumber;
        private UInt16 cellVoltageHighestNumber;

        /// <summary>
        /// Public field rather than property, created once per BMS; callers add and clear Cell
        /// entries in place, and replacing the instance raises no notification for views bound to
        /// the old one.
        /// </summary>
        public ObservableCollection<Cell> Cells = new ObservableCollection<Cell>();

        public bool IsCharging
        {
            get { return isCharging; }
            set { isCharging = value; }
        }

        public bool J1772IsConnected
        {
            get { return j1772IsConnected; }
            set { j1772IsConnected = value; }
        }

        public Version FirmwareVersion
        {
            get { return firmwareVersion; }
            set { firmwareVersion = value; }
        }

        public bool BMSCommunicationError
        {
            get { return bmsCommunicationError; }
            set { bmsCommunicationError = value; }
        }

        public bool CellCommunicationError
        {
            get { return cellCommunicationError; }
            set { cellCommunicationError = value; }
        }

        public UInt16 TotalVoltage
        {
            get { return totalVoltage; }
            set { totalVoltage = value; }
        }

        public Int16 CurrentIn
        {
            get { return currentIn; }
            set { currentIn = value; }
        }

        public Int16 CurrentOut
        {
            get { return currentOut; }
            set { currentOut = value; }
        }

        public Int16 CurrentTotal
        {
            get { return currentTotal; }
            set { currentTotal = value; }
        }

        public UInt32 EnergyStored
        {
            get { return energyStored; }
            set { energyStored = value; }
        }

        public UInt16 BatteryCapacity
        {
            get { return batteryCapacity; }
            set { batteryCapacity = value; }
        }

        public Byte SOC
        {
            get { return stateOfCharge; }
            set { stateOfCharge = value; }
        }

        public UInt32 EnergyTodayCollected
        {
            get { return energyTodayCollected; }
            set { energyTodayCollected = value; }
        }

        public UInt32 EnergyTodayConsumed
        {
            get { return energyTodayConsumed; }
            set { energyTodayConsumed = value; }
        }

        public UInt32 EnergyTotalCollected
        {
            get { return energyTotalCollected; }
            set { energyTotalCollected = value; }
        }

        public UInt32 EnergyTotalConsumed
        {
            get { return energyTotalConsumed; }
            set { energyTotalConsumed = value; }
        }

        public UInt16 CellVoltageMinimum
        {
            get { return cellVoltageMinimum; }
            set { cellVoltageMinimum = value; }
        }

        public UInt16 CellVoltageBypass
        {
            get { return cellVoltageBypass; }
            set { cellVoltageBypass = value; }
        }

        public UInt16 CellVoltageMaximum
        {
            get { return cellVoltageMaximum; }
            set { cellVoltageMaximum = value; }
        }

        public UInt16 NumberOfCells
        {
            get { return numberOfCells; }
            set { numberOfCells = value; }
        }

        public UInt16 CellVoltageLowest
        {
            get { return cellVoltageLowest; }
            set { cellVoltageLowest = value; }
        }

        public UInt16 CellVoltageHighest
        {
            get { return cellVoltageHighest; }
            set { cellVoltageHighest = value; }
        }

        public UInt16 CellVoltageLowestNumber
        {
            get { return cellVoltageLowestNumber; }
            set { cellVoltageLowestNumber = value; }
        }

        public UInt16 CellVoltageHighestNumber
        {
            get { return cellVoltageHighestNumber; }
            set { cellVoltageHighestNumber = value; }
        }
    }
}
