/*
 * Maps SMART attribute IDs to short display names through a static lookup table. Name returns the
 * table entry for a known ID and the fixed text "Vendor specific" for any ID the table lacks, such
 * as 6, 14 or a negative value.
 */
using System.Collections.Generic;

namespace LanmeLio.DiskHealth {
    /// <summary>
    /// Holds no per-call state: the dictionary is built once, when the class is first used, and is
    /// only read afterwards.
    /// </summary>
    internal static class SmartNames {
        /// <summary>
        /// Never returns null, because a miss falls back to a fixed label, so callers can display
        /// the result directly. Example: Name(194) gives "Temperature" and Name(6) gives "Vendor
        /// specific".
        /// </summary>
        public static string Name(int id) {
            string name;
            return names.TryGetValue(id, out name) ? name : "Vendor specific";
        }

        /// <summary>
        /// Each key appears only once, because a collection initializer with a repeated key would
        /// throw during type initialization. Several IDs share the same text; for example, 172, 176
        /// and 182 are all "Erase fail count". Names are therefore not unique and cannot be mapped
        /// back to an ID.
        /// </summary>
        private static readonly Dictionary<int, string> names = new Dictionary<int, string> {
            {   1, "Read error rate" },
            {   2, "Throughput performance" },
            {   3, "Spin-up time" },
            {   4, "Start/stop count" },
            {   5, "Reallocated sectors" },
            {   7, "Seek error rate" },
            {   8, "Seek time performance" },
            {   9, "Power-on hours" },
            {  10, "Spin-up retries" },
            {  11, "Calibration retries" },
            {  12, "Power cycles" },
            {  13, "Soft read error rate" },
            {  22, "Helium level" },
            { 160, "Uncorrectable sectors" },
            { 161, "Valid spare blocks" },
            { 163, "Initial bad blocks" },
            { 164, "Total erase count" },
            { 165, "Max erase count" },
            { 166, "Min erase count" },
            { 167, "Average erase count" },
            { 168, "Max erase count (spec)" },
            { 169, "Remaining life" },
            { 170, "Available reserved space" },
            { 171, "Program fail count" },
            { 172, "Erase fail count" },
            { 173, "Wear leveling count" },
            { 174, "Unexpected power loss" },
            { 175, "Power loss protection" },
            { 176, "Erase fail count" },
            { 177, "Wear leveling count" },
            { 178, "Used reserved blocks" },
            { 179, "Used reserved blocks (total)" },
            { 180, "Unused reserved blocks" },
            { 181, "Program fail count" },
            { 182, "Erase fail count" },
            { 183, "SATA downshift errors" },
            { 184, "End-to-end errors" },
            { 187, "Reported uncorrectable" },
            { 188, "Command timeouts" },
            { 189, "High fly writes" },
            { 190, "Airflow temperature" },
            { 191, "G-sense errors" },
            { 192, "Power-off retracts" },
            { 193, "Load/unload cycles" },
            { 194, "Temperature" },
            { 195, "Hardware ECC recovered" },
            { 196, "Reallocation events" },
            { 197, "Pending sectors" },
            { 198, "Offline uncorrectable" },
            { 199, "Interface CRC errors" },
            { 200, "Write error rate" },
            { 201, "Soft read errors" },
            { 202, "Percent lifetime remaining" },
            { 206, "Flying height" },
            { 210, "RAIN recoveries" },
            { 220, "Disk shift" },
            { 222, "Loaded hours" },
            { 223, "Load retries" },
            { 224, "Load friction" },
            { 225, "Load cycles / host writes" },
            { 226, "Load-in time" },
            { 230, "Life curve / head amplitude" },
            { 231, "SSD life left" },
            { 232, "Endurance remaining" },
            { 233, "Media wearout / NAND writes" },
            { 234, "NAND writes" },
            { 235, "Good block count" },
            { 240, "Head flying hours" },
            { 241, "Total host writes" },
            { 242, "Total host reads" },
            { 243, "Host writes (extended)" },
            { 244, "Average erase count" },
            { 245, "Remaining life / max erase" },
            { 246, "Total host sector writes" },
            { 247, "Host program pages" },
            { 248, "Background program pages" },
            { 249, "NAND writes (GiB)" },
            { 250, "Read error retry rate" },
            { 251, "Min spares remaining" },
            { 252, "New bad flash blocks" },
            { 254, "Free fall protection" },
        };
    }
}
