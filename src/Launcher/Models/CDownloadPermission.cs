namespace Launcher.Models
{
    /// <summary>
    /// Every flag starts false, so a new instance records no accepted notice.
    /// </summary>
    public class CDownloadPermission
    {
        // รับทราบขั้นตอนดาวน์โหลดไฟล์ Manual แล้วหรือยัง
        public bool ManualReaded { get; set; } = false;

        // รับรู้ว่าระบบตรวจจับการดาวน์โหลดไฟล์ Fake อัตโนมัติ
        public bool DownloadDetectedAgreed { get; set; } = false;

        // กลับทราบและยอมรับความเสี่ยง ในการดาวน์โหลดไฟล์ disk
        public bool DownloadRiskAgreed { get; set; } = false;

        // ยืนยันว่าในระบบ ของคุณ ไม่มี โปรแกรม Tools ใดๆ
        public bool SysCheckConfirmed { get; set; } = false;
    }
}
