#!/usr/bin/env bash
# Stand-in for a Windows machine with the .NET Framework 2.0 and 4.0, for ifxnmpcfg under Mono.
# Lays out in the folder given: Mono's file-backed registry (registry/, named by MONO_REGISTRY_PATH)
# with SOFTWARE\MICROSOFT\.NETFRAMEWORK's InstallRoot and its POLICY\v2.0 and POLICY\v4.0 keys, the
# InstallRoot tree Windows/Microsoft.NET/Framework/ with each version's CONFIG/machine.config in
# plainest form (one other provider's factory), and a GAC folder of the provider for -info.
set -e
root=$(realpath -m "$1")
fw="$root/Windows/Microsoft.NET/Framework"
key="$root/registry/LocalMachine/software/microsoft/.netframework"
mkdir -p "$key/policy/v2.0" "$key/policy/v4.0" "$root/Windows/Assembly/GAC_MSIL/IBM.Data.Prireria/3.0.0.2__7c307b91aa13d208"
printf '<values>\n<value name="InstallRoot" type="string">%s/</value>\n</values>\n' "$fw" > "$key/values.xml"
touch "$root/Windows/Assembly/GAC_MSIL/IBM.Data.Prireria/3.0.0.2__7c307b91aa13d208/IBM.Data.Prireria.dll"
for version in v2.0.50727 v4.0.30319
do
	mkdir -p "$fw/$version/CONFIG"
	cat > "$fw/$version/CONFIG/machine.config" <<'XML'
<?xml version="1.0" encoding="utf-8"?>
<configuration>
	<system.data>
		<DbProviderFactories>
			<add name="Odbc Data Provider" invariant="System.Data.Odbc" description=".Net Framework Data Provider for Odbc" type="System.Data.Odbc.OdbcFactory, System.Data" />
		</DbProviderFactories>
	</system.data>
</configuration>
XML
done
