/*
 * Column-only classes that Erp_EntitiyEntities maps one-to-one onto tables of the same names. They
 * have no navigation properties, so any link between their rows rests on shared columns such as
 * SirketKodu and CariId.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace ErpEntityLibrary
{
    public class TopluMesajParametreleri
    {
        public int Id { get; set; }
        public int? SmsEntegrasyonTuru { get; set; }
        public string SmsMutluCellUserName { get; set; }
        public string SmsMutluCellParola { get; set; }
        public string SmsOrganizatorBaslik { get; set; }
    }

    public class ST_TABLO_TAHSILATFIS
    {
        public int ID { get; set; }
        public string SIRKETKODU { get; set; }
        public string FISNO { get; set; }
        public string CARIKOD { get; set; }
        public DateTime? TARIH { get; set; }
        public decimal? TOPLAM { get; set; }
        public bool? SMSBILDIRILDI { get; set; }
        public DateTime? SMSGONDERMEZAMANI { get; set; }
    }

    public class ST_TABLO_TAHSILATDETAY
    {
        public int ID { get; set; }
        public int FISID { get; set; }
        public string TUR { get; set; }
        public decimal? TUTAR { get; set; }
    }

    public class Sirketler
    {
        public int Id { get; set; }
        public string SirketKodu { get; set; }
        public string Tel { get; set; }
    }

    public class Cariler
    {
        /// <summary>
        /// EF6 finds a key by itself only in a property named Id, or the class name followed by Id
        /// (here CarilerId). Without this attribute Cariler would have no key and building the
        /// model would fail. The other classes rely on that convention.
        /// </summary>
        [Key]
        public int CariId { get; set; }
        public string SirketKodu { get; set; }
        public string Kodu { get; set; }
        public string Adi { get; set; }
        public string Ilgili { get; set; }
        public string CepTel { get; set; }
    }

    public class CariHareketleri
    {
        public int ID { get; set; }
        public int CariId { get; set; }
        public string SirketKodu { get; set; }
        /// <summary>
        /// Borc and Alacak are not nullable, so a NULL in either column makes EF throw when it
        /// loads the row, while AcikTutar may be NULL.
        /// </summary>
        public decimal Borc { get; set; }
        public decimal Alacak { get; set; }
        public decimal? AcikTutar { get; set; }
    }

    public class SmsLogs
    {
        public int Id { get; set; }
        public string SirketKodu { get; set; }
        public DateTime CreatedAt { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
        public string ResponseContent { get; set; }
        public string RecipientNumbers { get; set; }
        public string GonderenKullanici { get; set; }
    }
}
