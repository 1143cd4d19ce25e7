/*
 * Maps rows of the MACRecords table for Entity Framework Core, with attributes binding each
 * property to its column name. Some of those column names contain spaces or a slash, so they
 * cannot serve as property names. MeasurementTask filters these rows by DateTime and groups them
 * by Mac.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Braroro.Elvovia.TC.Omnia.InstationAdapter.Repository.Model
{
    [Table("MACRecords")]
    public class MACRecords
    {
        [Column("PrimKey")]
        [Key]
        public int Id { get; set; }
        
        [Column("Date/Time")]
        public DateTime DateTime { get; set; }
        
        [Column("MAC")]
        public string Mac { get; set; }
        
        [Column("COD")]
        public string Cod { get; set; }
        
        [Column("Class Description")]
        public string ClassDesc { get; set; }
        
        [Column("Direction")]
        public string Direction { get; set; }
        
        [Column("Status")]
        public int? Status { get; set; }
        
        [Column("RSSI")]
        public int? Rssi { get; set; }
        
        [Column("Antenna")]
        public int? Antenna { get; set; }
        
        [Column("Tag")]
        public int? Tag { get; set; }
    }
}
