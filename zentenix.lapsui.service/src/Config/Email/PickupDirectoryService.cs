/*
 * Serializable email setting, named PickupDirectory in the data contract, that holds one optional
 * folder path; a null path is left out of the output.
 */
using System.Runtime.Serialization;

namespace zentenix.lapsui.service.Config.Email
{
    [DataContract(Name = "PickupDirectory")]
    class PickupDirectoryService
    {
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string PickupDirectoryFolder { get; set; }
    }
}
