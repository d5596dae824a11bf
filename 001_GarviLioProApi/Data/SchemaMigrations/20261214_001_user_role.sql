-- A role that is not admin, so that a created user can hold fewer rights: it starts with the dashboard,
-- which the desktop opens at sign-in; an admin grants the rest.
INSERT INTO roles (id, name, description, is_system_role) VALUES ('user', 'Utilisateur', 'Droits accordés par l''administrateur', FALSE);
INSERT INTO role_permissions (role_id, permission_code) VALUES ('user', 'dashboard.view');
