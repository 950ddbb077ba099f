using System;
using System.IO;

namespace DORDEREN
{
    /// <summary>
    /// Constants used throughout the application.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Application name initials.
        /// </summary>
        public const string APP_NAME_INITIALS = "DORDEREN";

        /// <summary>
        /// Short application name.
        /// </summary>
        public const string APP_NAME_SHORT = "Kitten Space Agency";

        /// <summary>
        /// Full application name.
        /// </summary>
        public const string APP_NAME_FULL = "Kitten Space Agency (DORDEREN)";

        /// <summary>
        /// Name of the My Games folder.
        /// </summary>
        public const string MY_GAMES_FOLDER = "My Games";

        /// <summary>
        /// Path to the user's documents folder, DORDEREN directory.
        /// </summary>
        public static string DocumentsFolderPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), MY_GAMES_FOLDER, APP_NAME_SHORT);

        /// <summary>
        /// Path to the logs folder.
        /// </summary>
        public static string LogsFolderPath => Path.Combine(DocumentsFolderPath, "logs");

        /// <summary>
        /// Path to the crash dump folder.
        /// </summary>
        public static string CrashDumpFolderPath => Path.Combine(DocumentsFolderPath, "crashdumps");

        /// <summary>
        /// Path to the folder profiler captures and spike dumps are written to.
        /// </summary>
        public static string ProfilerDumpFolderPath => Path.Combine(DocumentsFolderPath, "profiler");

        #region Physical Constants from CODATA 2022

        /// <summary>
        /// Gravitational constant in m^3 kg^-1 s^-2.
        /// </summary>
        public const double GRAVITATIONAL_CONSTANT = 6.6743e-11;

        /// <summary>
        /// Universal gas constant in J mol^-1 K^-1.
        /// </summary>
        public const double UNIVERSAL_GAS_CONSTANT = 8.31446261815324;

        /// <summary>
        /// Nano units.
        /// </summary>
        public const double NANO_TO_UNITS = 1e-9;

        /// <summary>
        /// Micro units.
        /// </summary>
        public const double MICRO_TO_UNITS = 1e-6;

        /// <summary>
        /// Milli units.
        /// </summary>
        public const double MILLI_TO_UNITS = 1e-3;

        /// <summary>
        /// Centi units.
        /// </summary>
        public const double CENTI_TO_UNITS = 1e-2;

        /// <summary>
        /// Deci units.
        /// </summary>
        public const double DECI_TO_UNITS = 1e-1;

        /// <summary>
        /// Deca units.
        /// </summary>
        public const double DEKA_TO_UNITS = 1e1;

        /// <summary>
        /// Kilo units.
        /// </summary>
        public const double KILO_TO_UNITS = 1e3;

        /// <summary>
        /// Mega units.
        /// </summary>
        public const double MEGA_TO_UNITS = 1e6;

        /// <summary>
        /// Giga units.
        /// </summary>
        public const double GIGA_TO_UNITS = 1e9;

        /// <summary>
        /// Tera units.
        /// </summary>
        public const double TERA_TO_UNITS = 1e12;

        /// <summary>
        /// Peta units.
        /// </summary>
        public const double PETA_TO_UNITS = 1e15;

        /// <summary>
        /// Exa units.
        /// </summary>
        public const double EXA_TO_UNITS = 1e18;

        /// <summary>
        /// Zetta units.
        /// </summary>
        public const double ZETTA_TO_UNITS = 1e21;

        /// <summary>
        /// Yotta units.
        /// </summary>
        public const double YOTTA_TO_UNITS = 1e24;

        /// <summary>
        /// Nano units.
        /// </summary>
        public const double UNITS_TO_NANO = 1 / NANO_TO_UNITS;

        /// <summary>
        /// Micro units.
        /// </summary>
        public const double UNITS_TO_MICRO = 1 / MICRO_TO_UNITS;

        /// <summary>
        /// Milli units.
        /// </summary>
        public const double UNITS_TO_MILLI = 1 / MILLI_TO_UNITS;

        /// <summary>
        /// Centi units.
        /// </summary>
        public const double UNITS_TO_CENTI = 1 / CENTI_TO_UNITS;

        /// <summary>
        /// Deci units.
        /// </summary>
        public const double UNITS_TO_DECI = 1 / DECI_TO_UNITS;

        /// <summary>
        /// Deca units.
        /// </summary>
        public const double UNITS_TO_DEKA = 1 / DEKA_TO_UNITS;

        /// <summary>
        /// Kilo units.
        /// </summary>
        public const double UNITS_TO_KILO = 1 / KILO_TO_UNITS;

        /// <summary>
        /// Mega units.
        /// </summary>
        public const double UNITS_TO_MEGA = 1 / MEGA_TO_UNITS;

        /// <summary>
        /// Giga units.
        /// </summary>
        public const double UNITS_TO_GIGA = 1 / GIGA_TO_UNITS;

        /// <summary>
        /// Tera units.
        /// </summary>
        public const double UNITS_TO_TERA = 1 / TERA_TO_UNITS;

        /// <summary>
        /// Peta units.
        /// </summary>
        public const double UNITS_TO_PETA = 1 / PETA_TO_UNITS;

        /// <summary>
        /// Exa units.
        /// </summary>
        public const double UNITS_TO_EXA = 1 / EXA_TO_UNITS;

        /// <summary>
        /// Zetta units.
        /// </summary>
        public const double UNITS_TO_ZETTA = 1 / ZETTA_TO_UNITS;

        /// <summary>
        /// Yotta units.
        /// </summary>
        public const double UNITS_TO_YOTTA = 1 / YOTTA_TO_UNITS;

        #endregion

        #region Kilogram Conversions

        #region From Kilogram

        /// <summary>
        /// Conversion factor from kilogram to metric ton.
        /// </summary>
        public const double KILOGRAM_TO_TONNE = 1.0 / 1000.0;
        /// <summary>
        /// Conversion factor from kilogram to gram.
        /// </summary>
        public const double KILOGRAM_TO_GRAM = 1000.0;
        /// <summary>
        /// Conversion factor from kilogram to milligram.
        /// </summary>
        public const double KILOGRAM_TO_MILLIGRAM = 1000.0 * 1000.0;
        /// <summary>
        /// Conversion factor from kilogram to microgram.
        /// </summary>
        public const double KILOGRAM_TO_MICROGRAM = 1000.0 * 1000.0 * 1000.0;

        #endregion

        #region To Kilogram

        /// <summary>
        /// Conversion factor from microgram to kilogram.
        /// </summary>
        public const double MICROGRAM_TO_KILOGRAM = 1.0 / (1000.0 * 1000.0 * 1000.0);
        /// <summary>
        /// Conversion factor from miligram to kilogram.
        /// </summary>
        public const double MILLIGRAM_TO_KILOGRAM = 1.0 / (1000.0 * 1000.0);
        /// <summary>
        /// Conversion factor from gram to kilogram.
        /// </summary>
        public const double GRAM_TO_KILOGRAM = 1.0 / 1000.0;
        /// <summary>
        /// Conversion factor from metric ton to kilogram.
        /// </summary>
        public const double TONNE_TO_KILOGRAM = 1000.0;

        #region Astronomical Units

        /// <summary>
        /// Solar mass.
        /// </summary>
        public const double SOLAR_MASS = 1.98841e30;
        /// <summary>
        /// Jupiter mass.
        /// </summary>
        public const double JUPITER_MASS = 1.89819e27;
        /// <summary>
        /// Earth mass.
        /// </summary>
        public const double EARTH_MASS = 5.97219e24;
        /// <summary>
        /// Lunar mass.
        /// </summary>
        public const double LUNAR_MASS = 7.349e22;

        #endregion

        #endregion

        #endregion

        #region Second Conversions

        #region From Second

        /// <summary>
        /// Conversion factor from second to millisecond.
        /// </summary>
        public const double SECOND_TO_MILLISECOND = 1000.0;
        /// <summary>
        /// Conversion factor from minute to second.
        /// </summary>
        public const double MINUTE_TO_SECOND = 60.0;
        /// <summary>
        /// Conversion factor from hour to second.
        /// </summary>
        public const double HOUR_TO_SECOND = 60.0 * 60.0;
        /// <summary>
        /// Conversion factor from day to second.
        /// </summary>
        public const double DAY_TO_SECOND = 60.0 * 60.0 * 24.0;
        /// <summary>
        /// Conversion factor from week to second.
        /// </summary>
        public const double WEEK_TO_SECOND = 60.0 * 60.0 * 24.0 * 7.0;
        /// <summary>
        /// Conversion factor from month to second.
        /// </summary>
        public const double MONTH_TO_SECOND = 60.0 * 60.0 * 24.0 * 30.0;
        /// <summary>
        /// Conversion factor from year to second.
        /// </summary>
        public const double YEAR_TO_SECOND = 60.0 * 60.0 * 24.0 * 365.0;
        /// <summary>
        /// Conversion factor from millenia to second.
        /// </summary>
        public const double MILLENNIA_TO_SECOND = 60.0 * 60.0 * 24.0 * 365.0 * 1000.0;

        #endregion

        #region To Second

        /// <summary>
        /// Conversion factor from second to millenia.
        /// </summary>
        public const double SECOND_TO_MILLENNIA = 1.0 / (60.0 * 60.0 * 24.0 * 365.0 * 1000.0);
        /// <summary>
        /// Conversion factor from second to year.
        /// </summary>
        public const double SECOND_TO_YEAR = 1.0 / (60.0 * 60.0 * 24.0 * 365.0);
        /// <summary>
        /// Conversion factor from second to month.
        /// </summary>
        public const double SECOND_TO_MONTH = 1.0 / (60.0 * 60.0 * 24.0 * 30.0);
        /// <summary>
        /// Conversion factor from second to week.
        /// </summary>
        public const double SECOND_TO_WEEK = 1.0 / (60.0 * 60.0 * 24.0 * 7.0);
        /// <summary>
        /// Conversion factor from second to day.
        /// </summary>
        public const double SECOND_TO_DAY = 1.0 / (60.0 * 60.0 * 24.0);
        /// <summary>
        /// Conversion factor from second to hour.
        /// </summary>
        public const double SECOND_TO_HOUR = 1.0 / (60.0 * 60.0);
        /// <summary>
        /// Conversion factor from second to minute.
        /// </summary>
        public const double SECOND_TO_MINUTE = 1.0 / 60.0;
        /// <summary>
        /// Conversion factor from millisecond to second.
        /// </summary>
        public const double MILLISECOND_TO_SECOND = 1.0 / 1000.0;

        #endregion

        #endregion
        #region Angular Conversions

        /// <summary>
        /// Conversion factor from degrees to radians.
        /// </summary>
        public const double DEGREES_TO_RADIANS = Math.PI / 180.0;
        /// <summary>
        /// Conversion factor from radians to degrees.
        /// </summary>
        public const double RADIANS_TO_DEGREES = 180.0 / Math.PI;
        #endregion

        #region Other Constants

        /// <summary>
        /// Conversion factor from astronomical units to parsec.
        /// </summary>
        public const double AU_TO_PARSEC = 4.84813681e-6;
        /// <summary>
        /// Conversion factor from astronomical units to kilometer.
        /// </summary>
        public const double AU_TO_KILOMETER = 1.495978707e8;
        /// <summary>
        /// Conversion factor from astronomical units to meter.
        /// </summary>
        public const double AU_TO_METER = 1.495978707e11;
        /// <summary>
        /// Conversion factor from astronomical units to light-year.
        /// </summary>
        public const double AU_TO_LY = 1.581250740988724e-5;

        #endregion

        #region Reversed Metric Constants

        /// <summary>
        /// Conversion factor from kilometer to meter.
        /// </summary>
        public const double KILOMETER_TO_METER = 1_000;
        /// <summary>
        /// Conversion factor from meter to decimeter.
        /// </summary>
        public const double METER_TO_DECIMETER = 10;
        /// <summary>
        /// Conversion factor from meter to centimeter.
        /// </summary>
        public const double METER_TO_CENTIMETER = 100;
        /// <summary>
        /// Conversion factor from meter to millimeter.
        /// </summary>
        public const double METER_TO_MILLIMETER = 1_000;

        /// <summary>
        /// Conversion factor from cubic meter to megaliter.
        /// </summary>
        public const double CUBIC_METER_TO_MEGALITER = 1.0 / 1_000.0;
        /// <summary>
        /// Conversion factor from cubic meter to 1000 liters.
        /// </summary>
        public const double CUBIC_METER_TO_KILOLITER = 1.0;

        /// <summary>
        /// Conversion factor from square meter to square kilometer.
        /// </summary>
        public const double SQUARE_METER_TO_SQUARE_KILOMETER = 1.0 / 1_000_000.0;
        /// <summary>
        /// Conversion factor from square meter to square decimeter.
        /// </summary>
        public const double SQUARE_METER_TO_SQUARE_DECIMETER = 1.0 * 100.0;
        /// <summary>
        /// Conversion factor from cubic meter to cubic decimeter.
        /// </summary>
        public const double CUBIC_METER_TO_CUBIC_DECIMETER = 1.0 * 1_000.0;
        /// <summary>
        /// Conversion factor from cubic meter to liter.
        /// </summary>
        public const double CUBIC_METER_TO_LITER = 1.0 * 1_000.0;
        /// <summary>
        /// Conversion factor from square meter to square centimeter.
        /// </summary>
        public const double SQUARE_METER_TO_SQUARE_CENTIMETER = 1.0 * 10_000.0;
        /// <summary>
        /// Conversion factor from cubic meter to cubic centimeter.
        /// </summary>
        public const double CUBIC_METER_TO_CUBIC_CENTIMETER = 1.0 * 1_000_000.0;
        /// <summary>
        /// Conversion factor from cubic meter to milliliter.
        /// </summary>
        public const double CUBIC_METER_TO_MILLILITER = 1.0 * 1_000_000.0;
        /// <summary>
        /// Conversion factor from square meter to square millimeter.
        /// </summary>
        public const double SQUARE_METER_TO_SQUARE_MILLIMETER = 1.0 * 1_000_000.0;
        /// <summary>
        /// Conversion factor from cubic meter to cubic millimeter.
        /// </summary>
        public const double CUBIC_METER_TO_CUBIC_MILLIMETER = 1.0 * 1_000_000_000.0;
        /// <summary>
        /// Conversion factor from cubic meter to microliter.
        /// </summary>
        public const double CUBIC_METER_TO_MICROLITER = 1.0 * 1_000_000_000.0;
        #endregion

        #region Metric to astronomical units
        /// <summary>
        /// Conversion factor from light-year to astronomical units.
        /// </summary>
        public const double LY_TO_AU = 63241.077084;
        /// <summary>
        /// Conversion factor from light-year to kilometer.
        /// </summary>
        public const double LY_TO_KILOMETER = 9.461e12;
        /// <summary>
        /// Conversion factor from light-year to meter.
        /// </summary>
        public const double LY_TO_METER = 9.461e15;

        /// <summary>
        /// Conversion factor from centimeter to meter.
        /// </summary>
        public const double CENTIMETER_TO_METER = 1.0 / 100.0;
        /// <summary>
        /// Conversion factor from millimeter to meter.
        /// </summary>
        public const double MILLIMETER_TO_METER = 1.0 / 1_000.0;
        /// <summary>
        /// Conversion factor from megaliter to cubic meter.
        /// </summary>
        public const double MEGALITER_TO_CUBIC_METER = 1.0 * 1_000.0;
        /// <summary>
        /// Conversion factor from 1000 liters to cubic meter.
        /// </summary>
        public const double KILOLITER_TO_CUBIC_METER = 1.0;

        /// <summary>
        /// Conversion factor from square kilometer to square meter.
        /// </summary>
        public const double SQUARE_KILOMETER_TO_SQUARE_METER = 1.0 * 1_000_000.0;
        /// <summary>
        /// Conversion factor from square decimeter to square meter.
        /// </summary>
        public const double SQUARE_DECIMETER_TO_SQUARE_METER = 1.0 / 100.0;
        /// <summary>
        /// Conversion factor from cubic decimeter to cubic meter.
        /// </summary>
        public const double CUBIC_DECIMETER_TO_CUBIC_METER = 1.0 / 1_000.0;
        /// <summary>
        /// Conversion factor from liter to cubic meter.
        /// </summary>
        public const double LITER_TO_CUBIC_METER = 1.0 / 1_000.0;
        /// <summary>
        /// Conversion factor from square centimeter to square meter.
        /// </summary>
        public const double SQUARE_CENTIMETER_TO_SQUARE_METER = 1.0 / 10_000.0;
        /// <summary>
        /// Conversion factor from cubic centimeter to cubic meter.
        /// </summary>
        public const double CUBIC_CENTIMETER_TO_CUBIC_METER = 1.0 / 1_000_000.0;
        /// <summary>
        /// Conversion factor from milliliter to cubic meter.
        /// </summary>
        public const double MILLILITER_TO_CUBIC_METER = 1.0 / 1_000_000.0;
        /// <summary>
        /// Conversion factor from square millimeter to square meter.
        /// </summary>
        public const double SQUARE_MILLIMETER_TO_SQUARE_METER = 1.0 / 1_000_000.0;
        /// <summary>
        /// Conversion factor from cubic millimeter to cubic meter.
        /// </summary>
        public const double CUBIC_MILLIMETER_TO_CUBIC_METER = 1.0 / 1_000_000_000.0;
        /// <summary>
        /// Conversion factor from microliter to cubic meter.
        /// </summary>
        public const double MICROLITER_TO_CUBIC_METER = 1.0 / 1_000_000_000.0;
        ///<summary>
        /// Conversion factor from meter to kilometer.
        /// </summary>
        public const double METER_TO_KILOMETER = 1.0 / 1_000.0;
        /// <summary>
        /// Conversion factor from meter to astronomical units.
        /// </summary>
        public const double METER_TO_AU = 1.0 / 149_597_870_700;
        /// <summary>
        /// Conversion factor from kilometer to astronomical units.
        /// </summary>
        public const double KILOMETER_TO_AU = 1.0 / 149_597_870.7;
        #endregion

        #region Pascal Conversions

        /// <summary>
        /// Conversion factor from kilopascal to pascal.
        /// </summary>
        public const double KILOPASCAL_TO_PASCAL = 1000.0;
        /// <summary>
        /// Conversion factor from millibar to pascal.
        /// </summary>
        public const double MILLIBAR_TO_PASCAL = 100.0;
        /// <summary>
        /// Conversion factor from bar to pascal.
        /// </summary>
        public const double BAR_TO_PASCAL = 100.0 * 1000.0;
        /// <summary>
        /// Conversion factor from megapascal to pascal.
        /// </summary>
        public const double MEGAPASCAL_TO_PASCAL = 1000.0 * 1000.0;
        /// <summary>
        /// Conversion factor from standard atmosphere to pascal.
        /// </summary>
        public const double STANDARD_ATMOSPHERE_TO_PASCAL = 101325.0;

        /// <summary>
        /// Conversion factor from pascal to standard atmosphere.
        /// </summary>
        public const double PASCAL_TO_STANDARD_ATMOSPHERE = 1.0 / 101325.0;
        /// <summary>
        /// Conversion factor from pascal to megapascal.
        /// </summary>
        public const double PASCAL_TO_MEGAPASCAL = 1.0 / (1000.0 * 1000.0);
        /// <summary>
        /// Conversion factor from pascal to millibar.
        /// </summary>
        public const double PASCAL_TO_MILLIBAR = 1.0 / 100.0;
        /// <summary>
        /// Conversion factor from pascal to bar.
        /// </summary>
        public const double PASCAL_TO_BAR = 1.0 / (100.0 * 1000.0);
        /// <summary>
        /// Conversion factor from pascal to kilopascal.
        /// </summary>
        public const double PASCAL_TO_KILOPASCAL = 1.0 / 1000.0;

        #endregion

        #region Force Conversions

        /// <summary>
        /// Standard gravity acceleration on Earth in meters per second squared.
        /// </summary>
        public const double STANDARD_GRAVITY = 9.80665;

        #endregion
        #region Special Physical Constants

        /// <summary>
        /// Speed of light in meters per second.
        /// </summary>
        public const double SPEED_OF_LIGHT = 299_792_458;
        #endregion

        #region Energy Conversions

        /// <summary>
        /// Conversion factor from watt-second to joule.
        /// </summary>
        public const double WATTSECOND_TO_JOULE = 1.0;
        /// <summary>
        /// Conversion factor from milliwatt-second to joule.
        /// </summary>
        public const double MILLIWATTSECOND_TO_JOULE = 1.0 / 1000.0;
        /// <summary>
        /// Conversion factor from joule to milliwatt-second.
        /// </summary>
        public const double JOULE_TO_MILLIWATTSECOND = 1000.0;
        /// <summary>
        /// Conversion factor from watt-hour to joule.
        /// </summary>
        public const double WATTHOUR_TO_JOULE = 3600.0;
        /// <summary>
        /// Conversion factor from kilowatt-hour to joule.
        /// </summary>
        public const double KILOWATTHOUR_TO_JOULE = 3600.0 * 1000.0;
        /// <summary>
        /// Conversion factor from joule to kilowatt-hour.
        /// </summary>
        public const double JOULE_TO_KILOWATTHOUR = 1.0 / (3.6 * 1e6);
        /// <summary>
        /// Conversion factor from joule to watt-hour.
        /// </summary>
        public const double JOULE_TO_WATTHOUR = 1.0 / 3600.0;

        #endregion

        #region LOD range & distance threshold

        /// <summary>
        /// Distance of LOD change for near.
        /// </summary>
        public const double PLANET_NEAR_DISTANCE_KILOMETER = 80_000;
        /// <summary>
        /// Distance of LOD change for near in meters.
        /// </summary>
        public const double PLANET_NEAR_DISTANCE_METER = PLANET_NEAR_DISTANCE_KILOMETER * KILOMETER_TO_METER;
        /// <summary>
        /// Vehicle maximum render distance.
        /// </summary>
        public const double VEHICLE_MAX_RENDER_DISTANCE = 10_000 * KILOMETER_TO_METER;

        #endregion

        #region Time conversion
        /// <summary>
        /// The value is the number of seconds in one minute. Despite the "SECOND_TO_MINUTE"
        /// wording, you divide a second count by it to get minutes, and multiply a minute count by
        /// it to get seconds. With int operands, / truncates toward zero and % gives the leftover,
        /// so 125 s becomes 125 / 60 = 2 min and 125 % 60 = 5 s. For negative counts, C# keeps the
        /// sign on both results: -125 / 60 = -2 and -125 % 60 = -5. The leftover is therefore not
        /// always in the range 0 to 59. This is the integer counterpart of MINUTE_TO_SECOND and
        /// SECOND_TO_MINUTE, for use where whole units are wanted without floating-point rounding.
        /// </summary>
        public const int INTEGER_SECOND_TO_MINUTE = 60;
        /// <summary>
        /// The value is the number of minutes in one hour. Minutes become hours by integer
        /// division, so 150 min gives 150 / 60 = 2 h and 150 % 60 = 30 min. Chaining it with
        /// INTEGER_SECOND_TO_MINUTE gives 3600 seconds per hour, the same as HOUR_TO_SECOND. A full
        /// split of a second count must divide in order from the smallest unit up. For example,
        /// 7,384 s gives 7,384 / 60 = 123 min with 4 s left, then 123 / 60 = 2 h with 3 min left.
        /// </summary>
        public const int INTEGER_MINUTE_TO_HOUR = 60;
        /// <summary>
        /// There are 24 hours in a day, and 60 * 60 * 24 = 86,400 matches DAY_TO_SECOND. Because
        /// these are int constants, their products are computed in 32-bit int. 60 * 60 * 24 * 365 =
        /// 31,536,000 still fits, but multiplying that by 1000 for millennia (31,536,000,000)
        /// exceeds int.MaxValue of 2,147,483,647. As a constant expression this fails to compile,
        /// and with runtime values it wraps silently unless the code is checked. An int holding
        /// seconds can cover only about 68 such years, so widen to long or double before chaining
        /// these factors past a year.
        /// </summary>
        public const int INTEGER_HOUR_TO_DAY = 24;
        /// <summary>
        /// The value is the number of days in one week, and 60 * 60 * 24 * 7 = 604,800 matches
        /// WEEK_TO_SECOND. Days become weeks by integer division, so 17 days gives 17 / 7 = 2 weeks
        /// and 17 % 7 = 3 days. Since neither 365 nor the 30-day month is a multiple of 7, weeks
        /// are a separate split of a day count, not a step between days and years.
        /// </summary>
        public const int INTEGER_DAY_TO_WEEK = 7;
        /// <summary>
        /// The integer year is exactly 365 days with no leap day, the same length used by
        /// YEAR_TO_SECOND (60 * 60 * 24 * 365 = 31,536,000 s), so splitting a day count into years
        /// and days agrees with the double conversions above. For example, 400 days gives 400 / 365
        /// = 1 year and 400 % 365 = 35 days. A year is not a whole number of weeks, because 365 =
        /// 52 * 7 + 1, so years and weeks cannot be nested one inside the other. No integer month
        /// exists here, while MONTH_TO_SECOND assumes 30 days, so twelve of those months come to
        /// 360 days rather than one year.
        /// </summary>
        public const int INTEGER_DAY_TO_YEAR = 365;
        #endregion

    }
}
