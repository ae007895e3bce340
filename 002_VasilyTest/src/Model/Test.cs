/*
 * Declares a record that Vasily maps through attributes: a table name, a primary key, a
 * duplicate-check member, renamed columns and an ignored computed property. It mixes public fields
 * with properties backed by private fields.
 */
using System;
using Vasily;

namespace VasilyTest.Model
{
    [Table("tablename")]
    public class Test : IVasily
    {
        [PrimaryKey]
        public int ID;

        private int? age;
        [Repeate]
        public int StudentId;

        public int? Age
        {
            get { return age; }
            set { age = value; }
        }

        [Column("School Description")]
        public string Desc;

        private string title;

        [Column("Html Title")]
        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        private DateTime? updateTime;

        public DateTime? UpdateTime
        {
            get { return updateTime; }
            set { updateTime = value; }
        }


        public DateTime CreateTime;

        /// <summary>
        /// Shows CreateTime as year-month-day only, dropping the time of day, and has no setter.
        /// </summary>
        [Ignore]
        public string JsonTime { get { return CreateTime.ToString("yyyy-MM-dd"); } }
    }
}
