namespace SmartManagement.Client.Wpf.Models;

public sealed partial class DocumentChargeRow
{
    /// <summary>Charge à taux : son montant est calculé sur le total HT de la pièce, pas saisi.</summary>
    public bool IsAmountComputed => Rate is not null;
}
