namespace TelnoLio.IKS.Utils
{
    /// <summary>
    /// Объект данных Бастиона, создаваемый из XML-записи выборки
    /// </summary>
    public interface IBastionObject
    {
    }
}
