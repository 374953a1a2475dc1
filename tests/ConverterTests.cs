/*
 * Checks that Converter.ObjectsToRecordset turns a list of plain objects into an ADO recordset,
 * with one row per object and a field named after each property.
 */
using System.Collections.Generic;
using ADODB;
using MqCenCore;
using Xunit;

namespace RecordImporter.Tests
{
    public class ConverterTests : TestCensus
    {
        public class Device
        {
            public string SerialNumber { get; set; }
            public string Model { get; set; }
        }

        [Fact]
        public void ObjectsToRecordset_GivesARowWithThePropertyValuesOfEachObject()
        {
            var devices = new List<Device> { new Device { SerialNumber = "SN-1", Model = "A" }, new Device { SerialNumber = "SN-2", Model = "B" } };

            // Both extra arguments are null, so only the plain property conversion is exercised.
            Recordset rs = new Converter().ObjectsToRecordset(devices, null, null);

            Assert.Equal(2, rs.RecordCount);
            // MoveFirst puts the cursor on the first object's row before its fields are read.
            rs.MoveFirst();
            Assert.Equal("SN-1", rs.Fields["SerialNumber"].Value);
            Assert.Equal("A", rs.Fields["Model"].Value);
            rs.MoveNext();
            Assert.Equal("SN-2", rs.Fields["SerialNumber"].Value);
            Assert.Equal("B", rs.Fields["Model"].Value);
        }
    }
}
