/*
 * Tests the nullable and enum reader extensions on a one-row DataTable reader built from the given
 * values.
 */
using System;
using System.Data;
using EvtaBex.AsyncProcessor.Repository;
using Xunit;

namespace Backend.Tests
{
    public class SqlUtilityTests
    {
        private enum Color
        {
            Red = 1,
            Green = 2
        }

        private static IDataReader Record(params object[] values)
        {
            var table = new DataTable();
            foreach (var value in values)
                table.Columns.Add(new DataColumn { DataType = value == DBNull.Value ? typeof(string) : value.GetType() });
            table.Rows.Add(values);
            var reader = table.CreateDataReader();
            // The reader is moved to its single row so tests can read fields at once.
            reader.Read();
            return reader;
        }

        [Fact]
        public void NullableGetters_GiveNullForDbNullAndTheValueOtherwise()
        {
            var date = new DateTime(2026, 12, 11);
            var record = Record(DBNull.Value, 42, 1.5m, date);

            Assert.Null(record.GetNullableInt32(0));
            Assert.Null(record.GetNullableDecimal(0));
            Assert.Null(record.GetNullableDateTime(0));
            Assert.Equal(42, record.GetNullableInt32(1));
            Assert.Equal(1.5m, record.GetNullableDecimal(2));
            Assert.Equal(date, record.GetNullableDateTime(3));
        }

        [Fact]
        public void GetEnum_ParsesADefinedValue_AndRefusesAnUndefinedOne()
        {
            var record = Record(2, 9);

            Assert.Equal(Color.Green, record.GetEnum<Color>(0));
            // 9 is no defined member, so GetEnum must throw rather than return an unnamed value.
            Assert.Throws<ArgumentOutOfRangeException>(() => record.GetEnum<Color>(1));
        }
    }
}
