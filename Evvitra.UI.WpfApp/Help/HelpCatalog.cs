/*
 * Holds the in-app help content as a fixed catalog of topics keyed by string id. Each topic has a
 * title, a summary, an ordered list of steps (each with an icon and a title) and an online guide
 * address. Callers look topics up through Get, which falls back to the general topic instead of
 * throwing for an unknown or null id. The catalog is built once by a static field initializer
 * through the private helpers Topic, Pending and Step. Topic derives each entry's online address
 * from its id, so the two cannot disagree.
 */
namespace Evvitra.UI.WpfApp.Help;

/// <summary>
/// One instruction row: a short glyph or key label shown as its icon, a heading, and the
/// explanatory text.
/// </summary>
public sealed record HelpStep(
    string Icon,
    string Title,
    string Description);

/// <summary>
/// Within this catalog, Steps keeps the order in which the steps are written in each entry, and
/// OnlineUrl always comes from OnlineUrlFor applied to the Id.
/// </summary>
public sealed record HelpTopic(
    string Id,
    string Title,
    string Summary,
    IReadOnlyList<HelpStep> Steps,
    string OnlineUrl);

/// <summary>
/// Ids used both as catalog keys and to pick the online guide path, and every id here has an entry
/// in the catalog. The values are lowercase and hyphenated, but lookups ignore case, so "Sale"
/// finds the same topic as "sale".
/// </summary>
public static class HelpTopicIds
{
    public const string General = "general";
    public const string Login = "login";
    public const string CashSession = "cash-session";
    public const string Sale = "sale";
    public const string ProductList = "product-list";
    public const string ProductForm = "product-form";
    public const string CategoryList = "category-list";
    public const string CategoryForm = "category-form";
    public const string Dashboard = "dashboard";
    public const string Inventory = "inventory";
    public const string InventoryMovement = "inventory-movement";
    public const string InventoryHistory = "inventory-history";
    public const string Reports = "reports";
    public const string Users = "users";
}

public static class HelpCatalog
{
    /// <summary>
    /// Returns the matching topic, or the general topic when id is null or absent. For example,
    /// Get("SALE") finds the sale topic through the case-insensitive comparer, while Get("") or
    /// Get("unknown") returns the general one. The null check comes first because
    /// Dictionary.TryGetValue throws ArgumentNullException on a null key. The fallback indexer
    /// cannot fail because the general entry is always in the catalog.
    /// </summary>
    public static HelpTopic Get(string id)
    {
        return id is not null && Topics.TryGetValue(id, out HelpTopic? topic)
            ? topic
            : Topics[HelpTopicIds.General];
    }

    /// <summary>
    /// The params array becomes the topic's Steps list directly, so steps appear in the order they
    /// are passed. A call with no steps gives a topic with an empty list.
    /// </summary>
    private static HelpTopic Topic(
        string id,
        string title,
        string summary,
        params HelpStep[] steps)
    {
        return new HelpTopic(id, title, summary, steps, OnlineUrlFor(id));
    }

    /// <summary>
    /// Builds a placeholder topic that keeps the given title and summary but always has exactly one
    /// fixed step saying the feature is being prepared.
    /// </summary>
    private static HelpTopic Pending(string id, string title, string summary)
    {
        return Topic(
            id,
            title,
            summary,
            Step("🚧", "Función en preparación", "Esta pantalla se completará en una versión posterior de ORDEXCO."));
    }

    /// <summary>
    /// Shorthand that keeps the catalog entries compact; it adds no validation of its own.
    /// </summary>
    private static HelpStep Step(string icon, string title, string description)
    {
        return new HelpStep(icon, title, description);
    }

    /// <summary>
    /// Maps an id to a guide path and appends it to a fixed base address. Related screens share one
    /// guide: the four product and category ids go to the products path, and the three inventory
    /// ids go to the inventory path. Every other id, including general, login, dashboard, reports
    /// and users, falls to the root path "/". The switch compares case-sensitively, which is enough
    /// because it is only called with the lowercase constants.
    /// </summary>
    private static string OnlineUrlFor(string id)
    {
        string path = id switch
        {
            HelpTopicIds.CashSession => "/guias/caja",
            HelpTopicIds.Sale => "/guias/ventas",
            HelpTopicIds.ProductList or HelpTopicIds.ProductForm
                or HelpTopicIds.CategoryList or HelpTopicIds.CategoryForm => "/guias/productos",
            HelpTopicIds.Inventory or HelpTopicIds.InventoryMovement
                or HelpTopicIds.InventoryHistory => "/guias/inventario",
            _ => "/",
        };

        // Each path starts with a slash, so plain concatenation gives a well-formed address with
        // no doubled or missing separator.
        return $"https://docs.pointofsale.example{path}";
    }

    /// <summary>
    /// StringComparer.OrdinalIgnoreCase makes lookups ignore letter case without applying culture
    /// rules. The field is exposed only as a read-only dictionary, so Get is the only way in.
    /// Indexer-style initialization overwrites on a repeated key instead of throwing, so a
    /// duplicated id would silently keep the later entry. Declaring this field after the helper
    /// methods is fine because static initializers run before first use of the class, and the
    /// helpers read no other static field.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, HelpTopic> Topics =
        new Dictionary<string, HelpTopic>(StringComparer.OrdinalIgnoreCase)
        {
            [HelpTopicIds.General] = Topic(
                HelpTopicIds.General,
                "Ayuda de ORDEXCO",
                "Consulta instrucciones breves de la pantalla en la que estás trabajando.",
                Step("F1", "Abrir o cerrar la ayuda", "Presiona F1 desde cualquier pantalla para mostrar u ocultar este panel."),
                Step("Esc", "Cerrar el panel", "Presiona Esc para volver rápidamente a tu operación.")),

            [HelpTopicIds.Login] = Topic(
                HelpTopicIds.Login,
                "Acceso a ORDEXCO",
                "Ingresa con las credenciales asignadas a tu cuenta.",
                Step("👤", "Usuario", "Escribe tu nombre de usuario tal como fue registrado por el administrador."),
                Step("🔒", "Contraseña", "La contraseña distingue mayúsculas y minúsculas. No la compartas ni la anotes en el equipo."),
                Step("↵", "Ingresar", "Presiona Enter o selecciona Ingresar. Si el acceso falla, revisa ambos campos e inténtalo nuevamente.")),

            [HelpTopicIds.CashSession] = Topic(
                HelpTopicIds.CashSession,
                "Sesión de caja",
                "Abre la caja antes de vender y ciérrala al finalizar el turno.",
                Step("🏦", "Abrir caja", "Captura el efectivo disponible al iniciar el turno. Las notas son opcionales."),
                Step("▶", "Continuar al punto de venta", "Cuando exista una sesión activa, continúa a ventas sin abrir una caja adicional."),
                Step("💵", "Efectivo contado", "Al cerrar, registra el efectivo que realmente existe en caja para calcular cualquier diferencia."),
                Step("⚠", "Cerrar caja", "Verifica el importe antes de confirmar. Al cerrar la sesión regresarás a la pantalla de acceso.")),

            [HelpTopicIds.Sale] = Topic(
                HelpTopicIds.Sale,
                "Punto de venta",
                "Captura artículos y pagos, después confirma la venta.",
                Step("🔍", "Agregar artículos", "Escribe el código o código de barras, ajusta cantidad y descuento, y presiona Enter o Agregar."),
                Step("📦", "Ignorar stock", "Permite agregar una línea sin validar ni descontar existencias. Úsalo solo en los casos autorizados."),
                Step("💳", "Registrar pagos", "Selecciona el método, captura el monto y presiona Registrar pago. Puedes registrar más de un pago."),
                Step("✔", "Confirmar venta", "Cuando el total pagado sea suficiente, confirma la venta para finalizarla."),
                Step("✖", "Cancelar venta", "Descarta los artículos y pagos de la venta actual. Esta acción no se puede deshacer.")),

            [HelpTopicIds.ProductList] = Topic(
                HelpTopicIds.ProductList,
                "Catálogo de productos",
                "Consulta y administra los artículos disponibles en ORDEXCO.",
                Step("🔍", "Buscar", "Escribe código, código de barras o nombre y presiona Enter o Buscar."),
                Step("＋", "Nuevo producto", "Abre el formulario para registrar un producto con precios, categoría y stock mínimo."),
                Step("✏", "Editar", "Haz doble clic en un producto o utiliza su menú contextual para modificarlo."),
                Step("🗂", "Categorías", "Abre la administración de agrupaciones de productos."),
                Step("🔴", "Productos inactivos", "Los productos inactivos se ocultan del punto de venta, pero conservan su historial.")),

            [HelpTopicIds.ProductForm] = Topic(
                HelpTopicIds.ProductForm,
                "Formulario de producto",
                "Completa los datos comerciales y de inventario del artículo.",
                Step("📋", "Campos obligatorios", "Código, nombre, precio de costo y precio de venta son requeridos."),
                Step("📦", "Stock mínimo", "Define el nivel a partir del cual el sistema marcará existencias bajas."),
                Step("🗂", "Categoría", "Selecciona la agrupación del producto. Las categorías se administran desde el catálogo."),
                Step("🔴", "Estado", "Desactivar un producto lo oculta del punto de venta sin borrar su historial."),
                Step("💾", "Guardar", "ORDEXCO validará los campos antes de registrar los cambios.")),

            [HelpTopicIds.CategoryList] = Topic(
                HelpTopicIds.CategoryList,
                "Categorías de producto",
                "Organiza los productos en agrupaciones para facilitar su administración.",
                Step("🔍", "Buscar", "Filtra por nombre y utiliza Solo activas para ocultar categorías inactivas."),
                Step("＋", "Nueva categoría", "Crea una categoría y, opcionalmente, asígnala dentro de una categoría padre."),
                Step("✏", "Editar", "Haz doble clic o utiliza el menú contextual para cambiar sus datos."),
                Step("🔄", "Activar o desactivar", "Las categorías inactivas dejan de estar disponibles al capturar productos nuevos."),
                Step("🗑", "Eliminar", "Solo se pueden eliminar categorías que no tengan productos asignados.")),

            [HelpTopicIds.CategoryForm] = Topic(
                HelpTopicIds.CategoryForm,
                "Formulario de categoría",
                "Captura los datos que identificarán la agrupación de productos.",
                Step("📝", "Nombre", "El nombre es obligatorio y debe ser único."),
                Step("📂", "Categoría padre", "Es opcional y permite crear agrupaciones jerárquicas."),
                Step("🔴", "Estado", "Una categoría inactiva deja de estar disponible al capturar productos nuevos."),
                Step("💾", "Guardar", "Los errores de validación se mostrarán antes de registrar los cambios.")),

            [HelpTopicIds.Inventory] = Topic(
                HelpTopicIds.Inventory,
                "Inventario",
                "Consulta existencias y registra entradas, ajustes o incidencias.",
                Step("🔍", "Buscar", "Filtra por código, código de barras o nombre. Presiona Enter o Buscar."),
                Step("🟠", "Stock bajo", "Muestra productos cuya existencia es menor o igual al mínimo configurado."),
                Step("📥", "Registrar entrada", "Selecciona un producto para registrar mercancía recibida o una devolución."),
                Step("⚖", "Ajustar", "Corrige existencias por conteo físico, daño o merma."),
                Step("📋", "Movimientos", "Consulta la trazabilidad de entradas y salidas del producto seleccionado.")),

            [HelpTopicIds.InventoryMovement] = Topic(
                HelpTopicIds.InventoryMovement,
                "Registro de movimiento",
                "Selecciona el motivo y captura las unidades que modificarán el inventario.",
                Step("📥", "Entrada por compra", "Suma al stock las unidades recibidas de un proveedor."),
                Step("↩", "Devolución", "Suma al inventario las unidades devueltas por un cliente."),
                Step("⚖", "Ajuste", "Permite corregir diferencias encontradas durante un conteo físico."),
                Step("🗑", "Daño o merma", "Resta unidades dañadas, extraviadas o no disponibles para venta."),
                Step("🔢", "Cantidad", "Captura un número positivo; ORDEXCO aplicará el sentido correspondiente al tipo de movimiento.")),

            [HelpTopicIds.InventoryHistory] = Topic(
                HelpTopicIds.InventoryHistory,
                "Historial de movimientos",
                "Revisa cómo cambiaron las existencias de un producto.",
                Step("📅", "Rango de fechas", "Filtra entre dos fechas o deja los campos vacíos para consultar todo el historial."),
                Step("📂", "Tipo", "Limita los resultados a un tipo específico de movimiento."),
                Step("↕", "Cantidad", "Un valor positivo representa entrada y uno negativo representa salida."),
                Step("📊", "Stock anterior y posterior", "Compara las existencias antes y después de cada movimiento.")),

            [HelpTopicIds.Dashboard] = Pending(HelpTopicIds.Dashboard, "Dashboard", "El resumen del día todavía está en desarrollo."),
            [HelpTopicIds.Reports] = Pending(HelpTopicIds.Reports, "Reportes", "Los reportes de ventas y sesiones de caja todavía están en desarrollo."),
            [HelpTopicIds.Users] = Pending(HelpTopicIds.Users, "Usuarios", "La administración de cuentas y roles todavía está en desarrollo.")
        };
}
