/*
 * Device-linked row that records a maintenance code, a constat code, a date kept as a string, an
 * integer Frequence, and optional Commentaire and Auteur strings.
 */
namespace dorvefen.crossplatform.core.Devices
{
    public class DeviceMaintenance : BaseDeviceLink
    {
        public DeviceMaintenance()
        {

        }

        /// <summary>
        /// commentaire and auteur default to null when omitted; Id is left for the database to
        /// assign on insert.
        /// </summary>
        public DeviceMaintenance(int deviceId, string maintenanceCode, string constatCode, string date, int frequence, string commentaire = null, string auteur = null)
        {
            DeviceId = deviceId;
            MaintenanceCode = maintenanceCode;
            ConstatCode = constatCode;
            Date = date;
            Frequence = frequence;
            Commentaire = commentaire;
            Auteur = auteur;
        }
        public string MaintenanceCode { get; set; }
        public string ConstatCode { get; set; }
        public string Date { get; set; }
        public int Frequence { get; set; }
        public string Commentaire { get; set; }
        public string Auteur { get; set; }
    }
}
