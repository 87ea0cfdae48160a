-- The membership database of VelroLor.Membership.Core (MembershipUserAccountRepository).
create table if not exists user_accounts
(
    id                          uuid primary key,
    tenant                      varchar(50)  not null,
    username                    varchar(254) not null,
    hashed_password             varchar(200) not null,
    mobile_phone_number         varchar(20),
    pending_mobile_phone_number varchar(20),
    mobile_code                 varchar(200),
    mobile_code_sent            timestamptz,
    two_factor_auth_token       varchar(200),
    requires_password_reset     boolean      not null default false,
    is_account_closed           boolean      not null default false,
    created                     timestamptz  not null,
    unique (tenant, username)
);
