namespace ValtaLin;

/// نسخة العرض (Demo Edition) — سقف على عدد المشتركين + رسالة للخصائص المقفولة.
public static class Edition
{
    public const bool IsDemo = true;
    /// <summary>
    /// The seeder adds 60 members, which stays under this cap.
    /// </summary>
    public const int MaxMembers = 90;
    public const string DemoBlocked = "الخاصية دي مش متاحة في نسخة العرض.\nكلمنا عشان تاخد النسخة الكاملة ✔";
}
