/*
 * Names the tokens accepted by the HTML autocomplete attribute. C# identifiers cannot hold
 * hyphens, so each hyphenated token is kept in a Description attribute, while members such as
 * country, email or tel carry no Description because their names already match their tokens. Code
 * turning a member into attribute text therefore needs the Description when present and the member
 * name otherwise. The trailing members are aliases with the same numeric value as an existing
 * member.
 */
namespace zentenix.http.Components.Forms
{
    using System.ComponentModel;

    public enum AutoCompleteValues
    {
        /// <summary>
        /// not_set has value 0, so a field never assigned holds not_set, the same value Unspecified
        /// names.
        /// </summary>
        not_set,
        on,
        off,
        [Description("address-line1")]
        address_line1,
        [Description("address-line2")]
        address_line2,
        [Description("address-line3")]
        address_line3,
        [Description("address-level1")]
        address_level1,
        [Description("address-level2")]
        address_level2,
        [Description("address-level3")]
        address_level3,
        [Description("address-level4")]
        address_level4,
        [Description("street-address")]
        street_address,
        country,
        [Description("country-name")]
        country_name,
        [Description("postal-code")]
        postal_code,
        name,
        [Description("additional-name")]
        additional_name,
        [Description("family-name")]
        family_name,
        [Description("given-name")]
        given_name,
        [Description("honorific-prefix")]
        honoric_prefix,
        [Description("honorific-suffix")]
        honoric_suffix,
        nickname,
        [Description("organization-title")]
        organization_title,
        username,
        [Description("new-password")]
        new_password,
        [Description("current-password")]
        current_password,
        bday,
        [Description("bday-day")]
        bday_day,
        [Description("bday-month")]
        bday_month,
        [Description("bday-year")]
        bday_year,
        sex,
        [Description("one-time-code")]
        one_time_code,
        organization,
        [Description("cc-name")]
        cc_name,
        [Description("cc-given-name")]
        cc_given_name,
        [Description("cc-additional-name")]
        cc_additional_name,
        [Description("cc-family-name")]
        cc_family_name,
        [Description("cc-number")]
        cc_number,
        [Description("cc-exp")]
        cc_exp,
        [Description("cc-exp-month")]
        cc_exp_month,
        [Description("cc-exp-year")]
        cc_exp_year,
        [Description("cc-csc")]
        cc_csc,
        [Description("cc-type")]
        cc_type,
        [Description("transaction-currency")]
        transaction_currency,
        [Description("transaction-amount")]
        transaction_amount,
        language,
        url,
        email,
        photo,
        tel,
        [Description("tel-country-code")]
        tel_country_code,
        [Description("tel-national")]
        tel_national,
        [Description("tel-area-code")]
        tel_area_code,
        [Description("tel-local")]
        tel_local,
        [Description("tel-local-prefix")]
        tel_local_prefix,
        [Description("tel-local-suffix")]
        tel_local_suffix,
        [Description("tel-extension")]
        tel_extension,
        impp,
        /// <summary>
        /// Aliases share values: Yes equals on (1), and Off equals off (2) despite the different
        /// case; OneTimeCode, OTP and OTC all equal one_time_code.
        /// </summary>
        Unspecified = not_set, Yes = on, Off = off, Username = username, CurrentPassword = current_password, Email = email,
        OneTimeCode = one_time_code, OTP = one_time_code, OTC = one_time_code
    }
}
