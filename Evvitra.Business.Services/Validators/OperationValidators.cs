/*
 * Validates cash-session opening and closing input and manually registered inventory movements.
 * The movement rules tie the sign of Quantity to the movement type. Purchases and returns must add
 * units, damage must remove them, and any other type only has to be non-zero. Sale movements are
 * refused here, as the message says they are recorded when a sale is confirmed.
 */
using FluentValidation;
using Evvitra.Data.Enums;
using Evvitra.Data.Models.DTOs;

namespace Evvitra.Business.Services.Validators;

public class OpenCashSessionValidator : AbstractValidator<OpenCashSessionDto>
{
    public OpenCashSessionValidator()
    {
        RuleFor(s => s.InitialCash)
            .GreaterThanOrEqualTo(0).WithMessage("El efectivo inicial no puede ser negativo.");
        RuleFor(s => s.Notes)
            .MaximumLength(500).WithMessage("Las notas no pueden exceder 500 caracteres.");
    }
}

public class CloseCashSessionValidator : AbstractValidator<CloseCashSessionDto>
{
    public CloseCashSessionValidator()
    {
        // The counted cash may be zero but not negative.
        RuleFor(s => s.ActualCash)
            .GreaterThanOrEqualTo(0).WithMessage("El efectivo contado no puede ser negativo.");
        RuleFor(s => s.Notes)
            .MaximumLength(500).WithMessage("Las notas no pueden exceder 500 caracteres.");
    }
}

public class RegisterMovementValidator : AbstractValidator<RegisterMovementDto>
{
    public RegisterMovementValidator()
    {
        // IsInEnum rejects integers cast into the enum that match no named member. NotEqual then
        // excludes Sale.
        RuleFor(m => m.MovementType)
            .IsInEnum().WithMessage("El tipo de movimiento no es válido.")
            .NotEqual(InventoryMovementType.Sale).WithMessage("Las salidas por venta se registran al confirmar la venta.");
        RuleFor(m => m.Quantity)
            .NotEqual(0).WithMessage("La cantidad no puede ser cero.");
        // Zero is already rejected by the rule above, so this rule only catches negative purchases
        // and returns.
        RuleFor(m => m.Quantity)
            .GreaterThan(0).When(m => m.MovementType is InventoryMovementType.Purchase or InventoryMovementType.Return)
            .WithMessage("Una entrada o devolución debe sumar unidades al inventario.");
        RuleFor(m => m.Quantity)
            .LessThan(0).When(m => m.MovementType == InventoryMovementType.Damage)
            .WithMessage("Un daño o merma debe restar unidades del inventario.");
        RuleFor(m => m.Reason)
            .MaximumLength(500).WithMessage("El motivo no puede exceder 500 caracteres.");
    }
}
