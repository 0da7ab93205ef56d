-- Stand-in for the user search service of the XMPP server KChat was written for (a jabber:iq:search
-- component with a data form, search.<server>), which Prosody does not have. Loaded as the component
-- search.127.0.0.1: it answers the form's "search" field with one item per account of the parent host
-- whose user name contains that text, each with the fields Username and jid.
local st = require "util.stanza";
local usermanager = require "core.usermanager";

local parent = module.host:gsub("^search%.", "");

module:hook("iq-set/host/jabber:iq:search:query", function(event)
	local origin, stanza = event.origin, event.stanza;
	local text = "";
	local form = stanza.tags[1]:get_child("x", "jabber:x:data");
	if form then
		for field in form:childtags("field") do
			if field.attr.var == "search" then
				text = field:get_child_text("value") or "";
			end
		end
	end
	local result = st.stanza("x", { xmlns = "jabber:x:data", type = "result" })
		:tag("field", { var = "FORM_TYPE", type = "hidden" }):text_tag("value", "jabber:iq:search"):up();
	for username in usermanager.users(parent) do
		if username:find(text, 1, true) then
			result:tag("item")
				:tag("field", { var = "Username" }):text_tag("value", username):up()
				:tag("field", { var = "jid" }):text_tag("value", username .. "@" .. parent):up()
				:up();
		end
	end
	origin.send(st.reply(stanza):tag("query", { xmlns = "jabber:iq:search" }):add_child(result));
	return true;
end);
