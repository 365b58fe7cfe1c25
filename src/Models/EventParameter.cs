using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models
{
    /// <summary>
    /// One name and value of an alert's parameters, stored with the id of its event.
    /// </summary>
    public class EventParameter : IPersistenceEntity
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        public string EventInstanceID { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
