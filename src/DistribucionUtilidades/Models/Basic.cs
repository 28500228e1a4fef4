/*
 * Small data carriers: id-and-description pairs with int or string keys for combos and searches,
 * an alert message, a combo model and a month-year pair.
 */
using System.Collections.Generic;

namespace DistribucionUtilidades.Models
{
    public class Alert
    {
        public string AlertStyle { get; set; }
        public string KeyName { get; set; }
        public string Message { get; set; }
    }

    public class Basic
    {
        public int Id { get; set; }
        public string Descripcion { get; set; }
    }

    public class BasicS
    {
        public string Id { get; set; }
        public string Descripcion { get; set; }
    }

    public class BasicVM
    {
        public IList<Basic> iLista { get; set; } = new List<Basic>();
        public string nombre { get; set; }
        public string placeholder { get; set; }
    }

    public class DateCombo
    {
        /// <summary>
        /// Both are nullable, but GuardarImpuestosEstimados reads .Value on each, so any row it
        /// receives needs both set.
        /// </summary>
        public int? Mes { get; set; }
        public int? Anio { get; set; }
    }
}
