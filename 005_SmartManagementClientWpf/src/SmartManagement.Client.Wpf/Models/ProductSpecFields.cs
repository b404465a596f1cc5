using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Client.Wpf.Models;

/// <summary>
/// Champ de caractéristique bindable : un libellé, une unité et une valeur
/// éditable (null = non renseigné).
/// </summary>
public sealed class ProductSpecField
{
    /// <summary>
    /// Construit un champ de caractéristique.
    /// </summary>
    public ProductSpecField(string label, string unit)
    {
        Label = label;
        Unit = unit;
    }

    /// <summary>
    /// Libellé du champ, affiché dans l'onglet Caractéristiques.
    /// </summary>
    public string Label { get; }

    /// <summary>
    /// Unité du champ, affichée en suffixe de saisie.
    /// </summary>
    public string Unit { get; }

    /// <summary>
    /// Valeur saisie, ou null si le champ n'est pas renseigné.
    /// </summary>
    public decimal? Value { get; set; }

    /// <summary>
    /// Indique si le champ est renseigné.
    /// </summary>
    public bool HasValue => Value is not null;
}

/// <summary>
/// Groupe d'affichage de caractéristiques (ex. Poids, Dimensions).
/// </summary>
public sealed class ProductSpecGroup
{
    /// <summary>
    /// Private, so groups are only built by ProductSpecGroups. The array order fixes the positional
    /// indexes that Load and ToSpecifications rely on.
    /// </summary>
    private ProductSpecGroup(string title, params ProductSpecField[] fields)
    {
        Title = title;
        Fields = fields;
    }

    /// <summary>
    /// Titre du groupe, affiché dans l'onglet Caractéristiques.
    /// </summary>
    public string Title { get; }

    /// <summary>
    /// Champs du groupe, dans l'ordre d'affichage.
    /// </summary>
    public IReadOnlyList<ProductSpecField> Fields { get; }

    /// <summary>
    /// Indique si au moins un champ du groupe a une valeur saisie.
    /// </summary>
    public bool HasValue => Fields.Any(@field => @field.Value is not null);

    /// <summary>
    /// Réinitialise tous les champs du groupe (valeurs nulles).
    /// </summary>
    public void Clear()
    {
        foreach (var field in Fields)
        {
            field.Value = null;
        }
    }

    /// <summary>
    /// Crée l'ensemble des groupes bindables, tous vides.
    /// </summary>
    public static ProductSpecGroups CreateAll() => new();

    /// <summary>
    /// Ensemble des groupes de caractéristiques d'un produit, charge et
    /// restitue les valeurs au format de <see cref="ProductSpecifications"/>.
    /// L'ordre d'affichage dans l'onglet suit l'ordre de declaration.
    /// </summary>
    public sealed class ProductSpecGroups
    {
        /// <summary>
        /// Groupe Poids (net et brut).
        /// </summary>
        public ProductSpecGroup Weight { get; } = new("Poids",
            new ProductSpecField("Poids net", "kg"),
            new ProductSpecField("Poids brut", "kg"));

        /// <summary>
        /// Groupe Dimensions (longueur, largeur, hauteur).
        /// </summary>
        public ProductSpecGroup Dimensions { get; } = new("Dimensions",
            new ProductSpecField("Longueur", "cm"),
            new ProductSpecField("Largeur", "cm"),
            new ProductSpecField("Hauteur", "cm"));

        /// <summary>
        /// Groupe Volume.
        /// </summary>
        public ProductSpecGroup Volume { get; } = new("Volume",
            new ProductSpecField("Volume", "L"));

        /// <summary>
        /// Groupe Puissance.
        /// </summary>
        public ProductSpecGroup Power { get; } = new("Puissance",
            new ProductSpecField("Puissance", "kW"));

        /// <summary>
        /// Groupe Débit.
        /// </summary>
        public ProductSpecGroup Debit { get; } = new("Débit",
            new ProductSpecField("Débit", "m³/h"));

        /// <summary>
        /// Groupe Température.
        /// </summary>
        public ProductSpecGroup Temperature { get; } = new("Température",
            new ProductSpecField("Température", "°C"));

        /// <summary>
        /// Groupe Vitesse.
        /// </summary>
        public ProductSpecGroup Speed { get; } = new("Vitesse",
            new ProductSpecField("Vitesse", "tr/min"));

        /// <summary>
        /// Groupes dans l'ordre d'affichage de l'onglet.
        /// </summary>
        public IReadOnlyList<ProductSpecGroup> All =>
        [
            Weight, Dimensions, Volume, Power, Debit, Temperature, Speed,
        ];

        /// <summary>
        /// Restitue les valeurs chargées dans les groupes.
        /// </summary>
        public void Load(ProductSpecifications specs)
        {
            // Each argument list must follow the field order of its group: Dimensions takes
            // Length, Width and Height into fields 0, 1 and 2. Null values overwrite earlier
            // entries, so loading replaces every field.
            Set(Weight, specs.NetWeight, specs.GrossWeight);
            Set(Dimensions, specs.Length, specs.Width, specs.Height);
            Set(Volume, specs.Volume);
            Set(Power, specs.Power);
            Set(Debit, specs.Debit);
            Set(Temperature, specs.Temperature);
            Set(Speed, specs.Speed);
        }

        /// <summary>
        /// Construit l'objet-valeur à partir des champs actuellement saisis.
        /// </summary>
        public ProductSpecifications ToSpecifications() => new(
            Weight.Fields[0].Value, Weight.Fields[1].Value,
            Dimensions.Fields[0].Value, Dimensions.Fields[1].Value, Dimensions.Fields[2].Value,
            Volume.Fields[0].Value,
            Power.Fields[0].Value,
            Debit.Fields[0].Value,
            Temperature.Fields[0].Value,
            Speed.Fields[0].Value);

        /// <summary>
        /// Writes values by position. Fewer values than fields leave the trailing fields untouched,
        /// and more values than fields throw on the extra index.
        /// </summary>
        internal static void Set(ProductSpecGroup group, params decimal?[] values)
        {
            // The loop is bounded by the values, not by the fields, so every caller must pass at
            // most the group's field count.
            for (var index = 0; index < values.Length; index++)
            {
                group.Fields[index].Value = values[index];
            }
        }
    }
}
